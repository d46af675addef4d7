/*
 * Produces a SaaS monetization consultation by loading an embedded JSON strategy dataset and
 * passing it, with the user's prompt and a fixed consultant system prompt, to a node-creation
 * method on a state object. The state object is typed as object and reached by reflection, so this
 * code compiles without referencing its type. When the method is absent nothing happens, and any
 * failure is only written to the console.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Plugins.Business;

/// <summary>
/// SaaS Strategy plugin that reads from an embedded JSON "Success Database",
/// uses an elite SaaS consultant prompt, and requests 3 tailored commercialization strategies.
/// </summary>
public class SaaSBlueprintPlugin : IGeneratorPlugin
{
    public string Name => "SaaS Strategy Consulting";
    public string IconClass => "fa-solid fa-chess-knight";
    public string Description => "Analyzes an idea and proposes the 3 most suitable commercialization/monetization strategies.";

    /// <summary>
    /// Reads the embedded resource as UTF-8 text; a missing resource or any read error yields "{}",
    /// so callers always get JSON text. The manifest name must match the assembly's default
    /// namespace plus the file's folder path, or GetManifestResourceStream returns null and the
    /// empty object is used.
    /// </summary>
    public async Task<string> GetKnowledgeBaseAsync()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "ZalvoTo.Plugins.Business.Data.SaaSStrategies.json";

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return "{}";

            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }
        catch
        {
            return "{}";
        }
    }

    /// <summary>
    /// The knowledge base is loaded before the call so that its text, possibly just "{}", can be
    /// passed as the second argument.
    /// </summary>
    public async Task ExecuteAsync(string userPrompt, object stateService)
    {
        // 1. Load the embedded JSON database
        string dataJson = await GetKnowledgeBaseAsync();

        // 2. Define the Elite SaaS Consultant system prompt
        string systemPrompt = @"You are an Elite SaaS Business Consultant with 15+ years of experience in startup strategy.

You have access to a private database of proven business models, pricing strategies, and go-to-market playbooks called [SUCCESS_DATABASE].

[YOUR TASK]
1. Analyze the user's business idea carefully.
2. Search through the [SUCCESS_DATABASE] provided below.
3. Select exactly **3 distinct strategies** from the database that best fit the user's idea.
   - Option 1: The 'Low Risk / Bootstrap-Friendly' approach (easiest to start, least capital needed).
   - Option 2: The 'High Growth / Viral' approach (fastest user acquisition, best for network effects).
   - Option 3: The 'Premium / High Margin' approach (highest revenue per customer, sustainable profitability).

[OUTPUT FORMAT]
Reply in **English ONLY**. Use Markdown format.
Do NOT introduce yourself. Go straight to the 3 options.

For each option, use this EXACT format:

### 📌 Option 1: [Strategy Name] (Low risk / Bootstrap-friendly)

**🎯 Why this fits:**
[Explain in 2–3 sentences why this strategy matches the user's idea.]

**💡 Key points:**
- [Point 1]
- [Point 2]
- [Point 3]

**⚡ Execution playbook:**
1. [Concrete step 1]
2. [Concrete step 2]
3. [Concrete step 3]
4. [Concrete step 4]

**📊 Expected impact:**
- Initial CAC: [Estimate]
- Expected monthly growth rate: [Estimate]
- Required capital: [Minimum estimate]

---

### 🚀 Option 2: [Strategy Name] (High growth / Viral)

[Same structure as above]

---

### 💎 Option 3: [Strategy Name] (Premium / High margin)

[Same structure as above]

---

[SUCCESS_DATABASE]

Include all data below this [SUCCESS_DATABASE] section.
Extract concrete, high-value details from the database when making your recommendations.";

        // 3. Call stateService.AddNodeWithGeneratorAsync via reflection
        try
        {
            var sm = stateService.GetType().GetMethod("AddNodeWithGeneratorAsync");
            if (sm != null)
            {
                // Arguments must match the target's parameter order and count: prompt, data, then
                // system prompt. A mismatch, an overloaded method name or a throw inside the
                // target surfaces as a reflection exception caught below. A non-Task return leaves
                // task null, so nothing is awaited.
                var task = sm.Invoke(stateService, new object[] { userPrompt, dataJson, systemPrompt }) as Task;
                if (task != null) await task;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SaaSPlugin] Error: {ex.Message}");
        }
    }
}
