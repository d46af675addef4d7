/*
 * Gives the Dashboard page a loading flag that starts true.
 */
namespace ZalvoTo.Plugins.Admin.Pages
{
    public partial class Dashboard
    {
        private bool _isLoading = true;
    }
}
