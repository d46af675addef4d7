/*
 * Holds the fixed text used when a Canvas entry is developed as a business idea: Korean and
 * English entry strings, guidance for covering a whole operating business, and planning guidance
 * prefixed by Marker. ValidatePlan rejects a proposed plan that holds no work items. The records
 * at the end carry information needs, labelled values, sourced documents, and a view that pairs a
 * document with an id, a revision and pending review ids.
 */
namespace ZalvoTo.Shared.Services;

/// <summary>
/// Business-idea semantics for an existing Canvas entry. This contains no
/// execution, visibility, spending, contact, account or publishing authority.
/// </summary>
public static class CanvasBusinessIdeaPolicy
{
    /// <summary>
    /// Prepended verbatim to PlanningGuidance, so the planning text always begins with this line.
    /// </summary>
    public const string Marker = "VELLELIN_CANVAS_BUSINESS_IDEA_V1";
    /// <summary>
    /// The Korean and English headline and description pairs are parallel texts for the same entry.
    /// </summary>
    public const string KoreanHeadline = "사업 아이디어만 입력하세요.";
    public const string KoreanDescription = "AI가 시장을 조사하고 상품 제작과 홍보까지 도와줍니다.";
    public const string EnglishHeadline = "Start with a business idea.";
    public const string EnglishDescription = "AI helps you research the market, create your product, and promote it.";

    /// <summary>
    /// Prompt text that limits full business-map coverage to requests for a whole revenue business.
    /// It keeps targets, hypotheses and recorded evidence apart, forbids treating drafts or passing
    /// tests as proof of sales, and requires a bounded success or stop criterion for each proposed
    /// next test. It grants no publishing, spending, account or contact permission.
    /// </summary>
    public const string OperatingMapGuidance = """
BUSINESS MAP COVERAGE (conditional on the owner's actual request):
If the request is to build/operate a revenue-producing business as a whole, do not stop at
research, a prototype, and marketing copy. Make its path to receiving payment and delivering
value visible: target customer/problem, offer and price, product/service creation, customer
acquisition and conversion, payment/access fulfilment, distribution/onboarding, customer
support/refunds, and measurement leading to the next improvement where relevant to this idea.
Tailor these responsibilities to the business; do not copy a fixed department checklist.
Clearly separate work that can be done now from later owner decisions or release milestones.
Later-stage unknowns may be explicit materials/questions rather than fake executable jobs.
Respect the existing maximum work count: combine coherent deliverables without wrapping all
business operations into one generic task. Do not describe this initial map as a finished or
validated business. Narrow requests remain narrow, with no forced business departments.
Include concrete desired outputs and completion checks in each work instruction. Source
references provide context only. work.after is reserved for actual required predecessor
results; do not make every work item depend on every other item or on an explanatory document.
This map grants no publication, spending, account access or customer-contact permission.

OUTCOME-FIRST BUSINESS DIRECTION:
The owner directs a business, not a task diagram. Start from supplied skills, existing
products/code/content, reachable customers, available time/budget and exclusions. Preserve
the chosen idea. Do not assume missing resources or prescribe the same business to everyone.
Within the existing changes/work schema, prepare a concise business brief: customer and
problem, paid value/offer, how a first customer could be reached, key uncertainty, and the
smallest next test or deliverable. Mark goals, assumptions, known supplied facts and missing
evidence distinctly. A desired dollar amount is a target, NEVER actual sales or a forecast.
Initial records are hypotheses, not completed research. Do not ask for a long questionnaire
or block independent work on facts needed only at a later publication/paid-action step.
Every assignment should say what it produces, what evidence would count as finished, and
which business decision its result informs. Prefer the work that tests the important
uncertainty or delivers customer value, not more documents just to fill a graph. Reuse
existing assets and results rather than recreate them. Related products may form one
business, but do not share files/permissions with another Canvas or spawn new businesses.
Separate work completed, product checked, external action observed, customer response,
sale, refund and cost. Successful code/tests, a drafted page or a completed workflow never
prove paid demand, revenue or profit. No recorded sales means not observed, not zero income.
Only original recorded business evidence supports results; AI text cannot create receipts.
Do not calculate profit from incomplete costs, mix currencies or claim all connected sales
were caused by VelleLin. Existing ledger/reporting limits and provenance still apply.
After a round, propose a next decision/test only from the new evidence or an owner request:
continue, revise, stop, or investigate a specific uncertainty. Include a bounded success or
stop criterion for the proposed test. Do not invent unlimited loops, budget or contact
authority. User-set outcome targets are test goals, not guaranteed income.
""";

    /// <summary>
    /// Because this is an expression-bodied property, the concatenation runs on every access. The
    /// raw literal's content starts with an empty line, so the result begins with a newline and
    /// Marker stands alone on the first line. The text requires at least one actionable work item,
    /// which ValidatePlan enforces in code.
    /// </summary>
    public static string PlanningGuidance =>
        Marker + """

The owner explicitly chose to develop a BUSINESS IDEA, not merely format a note.
Prepare useful Canvas artifacts and executable assignments for the EXISTING Task engine.
Keep the owner's idea, customer, constraints and exclusions. Do not replace the idea with a different business.
Unknown audience, offer, price and channel may be proposed as clearly labelled assumptions, not confirmed facts.

This planning request performs NO market research. Initial changes may contain a business brief,
assumptions and questions to investigate, but NEVER invented search findings, sources, demand or revenue.
Plan actual public market research as work when needed: current customer problems, alternatives,
competing offers and prices. The research assignment must request real web-search, source titles/URLs,
observation dates, and a distinction between source evidence and interpretation. No access or missing
evidence means an honest blocked/unknown result, not a made-up market report.

Plan the smallest useful product and its checks, suited to this particular idea: a digital asset,
content, app, game, service deliverable or physical-product specification where appropriate.
Ask production work for actual deliverables and verifiable checks. A plan, description or mockup is
not a finished product, tested implementation, uploaded file or launched business.
Plan promotion work around the actual offer and available product evidence: usable channel-specific
copy/assets and a small measurable customer test. A promotion draft is not a published campaign.
Never invent reviews, customers, conversions, sales or successful distribution.

Use work.after for real result dependencies. Research-dependent production waits for research;
product-claim-dependent promotion waits for the relevant product result. Independent work may run
in parallel. Do not force one long chain or invent departments to fill the Canvas.
work.sources are supplied artifacts; work.after contains work keys. Do not confuse the two.
The existing Program hands actual predecessor results to each Task. Unverified suggestions are not
completion evidence. Respect an explicitly narrower request instead of forcing all three stages.
At least one actionable work item is required; an explanation-only Canvas does not fulfill this entry.

Keep accounts, passwords, private data, public posting, customer messages, publishing, paid ads,
purchases and payments behind their existing permissions and explicit action reviews.
Do not generate authorization fields, a new execution engine or a sandbox fallback.
Applying this proposal only prepares work; starting the reviewed work is a separate owner action.
""";

    /// <summary>
    /// Only the work count is checked; any non-empty Work array passes, whatever its items contain.
    /// The exception message tells the user nothing was applied, which holds only if this runs
    /// before any part of the plan takes effect.
    /// </summary>
    public static void ValidatePlan(CanvasWorkspacePlan plan)
    {
        // An empty Work array means the proposal has nothing executable, so it throws
        // InvalidOperationException.
        if (plan.Work.Length == 0)
            throw new global::System.InvalidOperationException("The business proposal contains no executable work. Prepare a new proposal with concrete deliverables; nothing was applied.");
    }
}

/// <summary>
/// These are positional records with value equality, but array members compare by reference. Two
/// needs with identical field lists are therefore unequal unless they share the same array
/// instance.
/// </summary>
public sealed record CanvasInformationNeed(string Topic, string Summary, string[] Fields);

/// <summary>
/// SourceId and Unknown are optional, so a value can be built from a label and text alone; Unknown
/// defaults to false.
/// </summary>
public sealed record CanvasInformationValue(string Label, string Text, string SourceId = "", bool Unknown = false);

/// <summary>
/// Confirmed and ReuseInCanvas both default to false, so a new document is unconfirmed and not
/// reused unless a caller sets them.
/// </summary>
public sealed record CanvasInformationDocument(
    string Topic, string Summary, CanvasInformationValue[] Values,
    CanvasWorkspaceSource[] Sources, bool Confirmed = false, bool ReuseInCanvas = false);

/// <summary>
/// The view pairs a document with a Guid id and a revision string. WaitingReviews holds Guid ids of
/// reviews still pending for it.
/// </summary>
public sealed record CanvasInformationView(
    global::System.Guid Id, string Revision, CanvasInformationDocument Document,
    global::System.Guid[] WaitingReviews);
