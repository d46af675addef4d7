/*
 * A test page that sends the prompt to the injected agent and shows its reply, or the exception
 * message prefixed with "ERROR: ". It also resolves an execution mode name from the environment
 * and configuration.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Pages
{
    public partial class ExecutionModeTest : ComponentBase
    {
        [Inject] private IConfiguration Config { get; set; } = default!;
        [Inject] private IAgent Agent { get; set; } = default!;

        private string Prompt { get; set; } = "Add the numbers from 1 to 10.";
        private string Output { get; set; } = string.Empty;
        private bool IsRunning { get; set; }

        private string ResolvedMode
        {
            get
            {
                // Any set EXECUTION_MODE wins, even a whitespace-only one, which trims to an empty
                // string. Otherwise the order is Execution:Mode, then ExecutionMode, then
                // "Concept".
                var envMode = global::System.Environment.GetEnvironmentVariable("EXECUTION_MODE")?.Trim();
                if (envMode is not null)
                {
                    return envMode;
                }

                return Config["Execution:Mode"] ?? Config["ExecutionMode"] ?? "Concept";
            }
        }

        private async Task RunAsync()
        {
            IsRunning = true;
            try
            {
                // IsRunning stays true across this await, and finally resets it whether the call
                // succeeds or throws.
                Output = await Agent.ExecuteAsync(Prompt);
            }
            catch (global::System.Exception ex)
            {
                Output = "ERROR: " + ex.Message;
            }
            finally
            {
                IsRunning = false;
            }
        }
    }
}
