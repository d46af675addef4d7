/*
 * Checks that Dashboard has exactly one route attribute, /admin/dashboard, searching inherited
 * attributes too, since the lookup passes true for inherit.
 */
using Microsoft.AspNetCore.Components;
using ZalvoTo.Plugins.Admin.Pages;

namespace ZalvoTo.Tests;

public class AdminPluginTests
{
    [Fact]
    public void DashboardHasOneRouteSoTheRouterCanBuildItsTable()
    {
        var routes = typeof(Dashboard).GetCustomAttributes(typeof(RouteAttribute), true).Cast<RouteAttribute>();

        Assert.Equal(new[] { "/admin/dashboard" }, routes.Select(route => route.Template));
    }
}
