/*
 * Defines a validation result record together with the JSON schema and instruction text for a
 * structured acceptance check. The schema fixes the reply shape: a pass flag, a summary, and a
 * list of checks.
 */
using System.Text.Json;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;

namespace ZalvoTo.Shared.Services;

internal sealed partial record CanvasTaskValidation(bool Passed, string Output, int CheckCount)
{
    /// <summary>
    /// Every check must supply criterion, passed, evidence and command. additionalProperties false
    /// rejects any other keys, both at the top level and inside each check.
    /// </summary>
    public const string OutputSchema = """
{"type":"object","additionalProperties":false,"properties":{
  "passed":{"type":"boolean"},"summary":{"type":"string"},
  "checks":{"type":"array","items":{"type":"object","additionalProperties":false,
    "properties":{"criterion":{"type":"string"},"passed":{"type":"boolean"},
      "evidence":{"type":"string"},"command":{"type":"string"}},
    "required":["criterion","passed","evidence","command"]}}},
  "required":["passed","summary","checks"]}
""";
    /// <summary>
    /// Prompt text sent with the schema. It requires exact executed commands or verbatim browser
    /// observation IDs as evidence, and an empty command for content-only review. Anything
    /// unverified must set passed to false.
    /// </summary>
    public const string Instructions = """
Return the provided JSON schema. Evaluate the requested acceptance criteria individually.
Include at least one check and concrete evidence for every check; never invent evidence.
For a local workspace, run actual checks of the relevant files/results and put the exact executed
shell command in each check's command field. Do not invent or copy tool execution IDs: the host binds
the reported whole command to the actual terminal command record and stores that real receipt itself.
Use the latest attempt, not an earlier passing run.
Prefer one small independently checked command at a time. If you execute a whole script or a chain,
copy that ENTIRE command, not just one subcommand: a shell's last exit code cannot prove earlier
commands succeeded. Do not shorten or rewrite quoting or replace missing execution evidence.
Only when this prompt includes explicitly selected, source-verified browser observations, the exact
browser:<reportId>:<index> ID may replace command for its matching visible/text assertion. Copy the
observation's actual evidence text verbatim; do not claim that key/click delivery proves behavior.
For content-only review leave command empty and quote the specific supplied content you checked.
Set passed=false if anything required failed, is missing, or remains unverified.
The summary must describe remaining fixes or the validated outcome, not a plan to validate later.
""";
}
