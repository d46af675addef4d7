using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class SiteTextPreviewTests
{
    [Fact]
    public void Text_between_two_icons_on_a_page_is_offered_for_wording()
    {
        var blocks = TaskSiteText.Blocks("<html><body><svg viewBox=\"0 0 8 8\"><path d=\"M0 0h8\"/></svg><p>Open Tue-Sun 9-18</p><svg viewBox=\"0 0 8 8\"><path d=\"M0 8h8\"/></svg></body></html>");
        Assert.Equal("Open Tue-Sun 9-18", Assert.Single(blocks).Text);
    }

    [Fact]
    public async Task A_launch_site_opens_for_wording_and_an_applied_edit_is_checked_again()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            var site = (await BrowserCheckProposalTests.LaunchSiteAsync(map, deadline.Token)).Id;

            // Execute and validate write and check the isolated site; the writing steps stay text work.
            var modes = map.GetCanvasTaskPanelSnapshot(site)!.Steps.ToLookup(s => s.Kind,
                s => map.AllNodes.Single(n => n.Id == s.Id).Metadata.GetValueOrDefault("AutomationLastRunSourceMode"));
            Assert.All(modes["execute"].Concat(modes["validate"]), mode => Assert.Equal("isolated-local-site", mode));
            Assert.All(modes["create"].Concat(modes["output"]), mode => Assert.Equal("content-revision", mode));

            // Edit wording: the page's text blocks, a proposal for a heading, and its approval.
            var text = await map.GetTaskSiteTextAsync(site, deadline.Token);
            var heading = text.Blocks.First(b => b.Tag.StartsWith('h'));
            var proposal = await map.ProposeTaskSiteTextAsync(site, text.SourceHash, heading.Key, "Welcome visitors and name the opening hours", deadline.Token);
            var applied = DateTimeOffset.UtcNow;
            Assert.True(await map.ApplyTaskSiteTextAsync(proposal.Token, deadline.Token));

            // The page is the approved one, and its checks ran again on it: every command observed, exit 0.
            Assert.Equal(proposal.ProposedHtml, (await map.GetTaskSitePreviewAsync(site, deadline.Token)).Html);
            var report = Assert.Single(map.GetTaskCompletion(site)!.Reports.Values);
            Assert.True(report.Passed && report.CheckedAt >= applied);
            Assert.All(report.Checks, check => Assert.True(check.Observed && check.ExitCode == 0));
        });
    }
}
