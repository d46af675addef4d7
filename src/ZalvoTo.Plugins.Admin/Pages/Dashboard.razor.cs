/*
 * Blazor component routed at /admin/dashboard that holds page state: admin, loading, saving and
 * user-search flags, an access-denied message, and a user explorer model.
 */
using Microsoft.AspNetCore.Components;
using ZalvoTo.Core.Services;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Plugins.Admin.Pages
{
    [Route("/admin/dashboard")]
    public partial class Dashboard : ComponentBase
    {
        private bool _isAdmin = false;
        /// <summary>
        /// Starts true, so the page is in its loading state from the moment the component is
        /// created.
        /// </summary>
        private bool _isLoading = true;
        private bool _isSaving = false;
        private bool _isSearchingUser = false;
        private bool _hasSearchedUser = false;
        private string? _accessDeniedMessage = null;

        private UserExplorerDto _userExplorer = new();
    }
}
