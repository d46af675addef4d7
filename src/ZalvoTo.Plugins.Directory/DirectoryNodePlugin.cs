/*
 * Serves nodes whose content type is "directory" and hands their rendering, drag-and-drop and
 * double-click behavior to a JavaScript module reached through JS interop. InitializeAsync imports
 * that module and calls its registration functions, and the _isJsModuleLoaded flag records when
 * this has succeeded. OnNodeCreatedAsync adds default Include/Exclude metadata and runs
 * initialization if it has not yet succeeded. The toolbar item sends clicks to the event handler,
 * tagged with this plugin's content type. Interop and handler failures are caught and written to
 * the console rather than thrown.
 */
using System;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Plugins.Directory
{
    public class DirectoryNodePlugin : INodePlugin
    {
        private readonly IJSRuntime _js;
        private readonly IPluginEventHandler _eventHandler;
        
        private const string JsModulePath = "./_content/ZalvoTo.Plugins.Directory/directory-manager.js";
        /// <summary>
        /// Set only after the import and both registration calls succeed, so a failure leaves it
        /// false and the next attempt repeats the whole sequence.
        /// </summary>
        private bool _isJsModuleLoaded = false;

        public string SupportedContentType => "directory";

        public DirectoryNodePlugin(IJSRuntime js, IPluginEventHandler eventHandler)
        {
            _js = js;
            _eventHandler = eventHandler;
        }

        public async Task InitializeAsync()
        {
            // Load the JavaScript module and register renderers
            if (!_isJsModuleLoaded)
            {
                try
                {
                    // The import runs before the registration calls, which invoke functions on the
                    // MindMapPlugins.Directory global.
                    await _js.InvokeVoidAsync("import", JsModulePath);
                    await _js.InvokeVoidAsync("MindMapPlugins.Directory.registerRenderer");
                    await _js.InvokeVoidAsync("MindMapPlugins.Directory.registerDnDHandler");
                    _isJsModuleLoaded = true;
                    Console.WriteLine("[DirectoryPlugin] Initialized and DnD handler registered.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[DirectoryPlugin] Initialization failed: {ex.Message}");
                }
            }
        }

        public async Task OnNodeCreatedAsync(NodeModel node)
        {
            // Set up directory node metadata with default ignore/include patterns
            if (!node.Metadata.ContainsKey("Include"))
            {
                // Defaults fill only missing keys, so a node created with Include ".md" keeps
                // ".md" but still receives the default Exclude list.
                node.Metadata["Include"] = ".cs,.js,.razor,.css,.html,.json";
            }
            
            if (!node.Metadata.ContainsKey("Exclude")) 
            {
                node.Metadata["Exclude"] = "bin,obj,.git,node_modules,.vs";
            }
            
            // Ensure JavaScript is loaded and renderers are registered
            if (!_isJsModuleLoaded)
            {
                // InitializeAsync catches its own errors, so node creation finishes even when the
                // module fails to load.
                await InitializeAsync();
            }
        }

        public async Task OnNodeDoubleClickedAsync(NodeModel node)
        {
            // The node id and its whole metadata dictionary go to the JavaScript side, which
            // decides what the double click does; errors are only logged.
            try 
            {
                // Let JavaScript handle the double click
                await _js.InvokeVoidAsync("MindMapPlugins.Directory.handleDoubleClick", 
                    node.Id,
                    node.Metadata);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DirectoryPlugin] Double click handler failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Always returns an item; clicking it runs AddDirectoryNodeAsync, and Order 1 sets its
        /// position among plugin toolbar items.
        /// </summary>
        public PluginToolbarItem? GetToolbarItem()
        {
            // Toolbar item is contributed by the plugin using a Font Awesome icon
            return new PluginToolbarItem(
                Icon: "fa-solid fa-folder-open", // Font Awesome open folder icon
                Label: "Add Local Directory",
                OnClicked: AddDirectoryNodeAsync,
                Order: 1
            );
        }

        private async Task AddDirectoryNodeAsync()
        {
            try
            {
                Console.WriteLine("[DirectoryPlugin] Add Directory button clicked");
                if (_eventHandler != null)
                {
                    // Passing "directory" lets the handler tell which plugin's button was pressed.
                    await _eventHandler.RaisePluginButtonClickedAsync(SupportedContentType);
                    Console.WriteLine("[DirectoryPlugin] Plugin button clicked event raised");
                }
                else
                {
                    Console.WriteLine("[DirectoryPlugin] EventHandler not available");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DirectoryPlugin] Error in AddDirectoryNodeAsync: {ex.Message}");
            }
        }
    }
}
