using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Components;

namespace ZalvoTo.Shared.Pages;

public partial class MindMap : ComponentBase, IAsyncDisposable
{

	/// <summary>
	/// Runs after every render. The first visible render starts the browser runtime once; every
	/// later render only sends upper-layer notes not yet in renderedNodeIds and removes stale ones.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		Console.WriteLine($"[MindMap.OnAfterRenderAsync] ENTER. firstRender={firstRender}");
		if (!_jsRuntimeInitialized)
		{
			if (!IsVisible)
			{
				// Marks the component initialized while it is hidden so later visibility changes
				// can trigger the deferred start; _jsRuntimeInitialized stays false, so the next
				// visible render retries.
				_previousIsVisible = IsVisible;
				_isInitialized = true;
				Console.WriteLine("[MindMap.OnAfterRenderAsync] Deferred JS init (MindCanvas not visible).");
				return;
			}

			// A recorded graphics startup error stops every later attempt; the node sync below
			// never runs until that error is cleared.
			if (!string.IsNullOrEmpty(_graphicsStartupError))
			{
				return;
			}

			// The awaits below yield, so a second render can arrive mid-start; this flag keeps a
			// second start from running at the same time.
			if (_jsRuntimeInitializationInProgress)
			{
				Console.WriteLine("[MindMap.OnAfterRenderAsync] Skipping duplicate JS init - initialization already in progress.");
				return;
			}

			_jsRuntimeInitializationInProgress = true;
			try
			{
				bool graphicsReady = await InitializeCanvasGraphicsAsync();
				if (!graphicsReady)
				{
					return;
				}

				await SyncAuthTokenToJsAsync();
				bool hasExistingJsNodes = false;
				try
				{
					// If the canvas already holds notes, their IDs are adopted so those notes are
					// not added a second time. IDs that are not valid Guids are skipped.
					var existingNodeIds = await JS.InvokeAsync<string[]>("mindMap.getNodeIds");
					if (existingNodeIds is { Length: > 0 })
					{
						hasExistingJsNodes = true;
						int synced = 0;
						foreach (var existingNodeIdString in existingNodeIds)
						{
							if (Guid.TryParse(existingNodeIdString, out var existingNodeId))
							{
								renderedNodeIds.Add(existingNodeId);
								synced++;
							}
						}
						Console.WriteLine($"[MindMap.OnAfterRenderAsync] Synced {synced} existing JS node IDs.");
					}
					else
					{
						Console.WriteLine("[MindMap.OnAfterRenderAsync] No existing JS node IDs to sync.");
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine($"[MindMap.OnAfterRenderAsync] Failed to sync existing JS node IDs: {ex.Message}");
				}

				// Found notes mean the runtime was started earlier, so plugins and the camera are
				// left as they are.
				if (!hasExistingJsNodes)
				{
					// Give the browser a tick so mindMap.init can register before plugins + addNodes.
					await Task.Delay(50);
				}

				// Initialize plugins after JS module is loaded.
				if (PluginManager is not null)
				{
					// Plugins are started only for a fresh runtime; running them again would start
					// them twice on a runtime that already has them.
					if (!hasExistingJsNodes)
					{
						Console.WriteLine("[MindMap.OnAfterRenderAsync] Initializing plugins...");
						await PluginManager.InitializeAllPluginsAsync();
						Console.WriteLine("[MindMap.OnAfterRenderAsync] Plugins initialized.");
					}
					else
					{
						Console.WriteLine("[MindMap.OnAfterRenderAsync] Existing JS runtime detected. Skipping plugin re-init.");
					}
				}
				// Restore camera state after JS initializes
				try
				{
					// If there is an existing JS runtime with nodes, DO NOT overwrite the camera.
					if (hasExistingJsNodes)
					{
						Console.WriteLine("[MindMap.OnAfterRenderAsync] Existing JS runtime detected. Keeping current camera state.");
					}
					else if (StateService.LastLoadedCameraZ > 0)
					{
						// Only set camera when we actually have a non-zero, loaded camera state.
						Console.WriteLine("[MindMap.OnAfterRenderAsync] Setting camera state...");
						// Only runs when the saved Z is above zero; a zero or negative Z is
						// treated as no saved camera, and the canvas default is kept.
						await JS.InvokeVoidAsync("mindMap.setCameraState",
							StateService.LastLoadedCameraX,
							StateService.LastLoadedCameraY,
							StateService.LastLoadedCameraZ,
							StateService.LastLoadedCursorX,
							StateService.LastLoadedCursorY
						);
						Console.WriteLine($"[MindMap] Restored Camera: {StateService.LastLoadedCameraX}, {StateService.LastLoadedCameraY}, {StateService.LastLoadedCameraZ}");
					}
				}
				catch (Exception camEx)
				{
					Console.WriteLine($"[MindMap] Failed to set initial camera state: {camEx.Message}");
				}


				Console.WriteLine("[MindMap.OnAfterRenderAsync] JS init block completed.");
				await LogStartupTimingAsync("mindmap-js-init-complete", new { IsVisibleAfterRender = IsVisible });

				_previousIsVisible = IsVisible;
				_isInitialized = true;
				// Set only after every step above has finished; an earlier return leaves it false,
				// so the next render starts over.
				_jsRuntimeInitialized = true;

				await RefreshNewsletterAvailabilityAsync();

				// Node state sync can be delayed or skipped for first render in visibility-only layouts.
				// Cover all render branches with an explicit post-JS sync trigger.
				SchedulePendingNodeStateSync();

				try
				{
					if (IsVisible)
					{
						await JS.InvokeVoidAsync("mindMap.show");
					}
					else
					{
						await JS.InvokeVoidAsync("mindMap.hide");
					}
				}
				catch (JSDisconnectedException)
				{
				}
				catch (Exception ex)
				{
					Console.WriteLine($"[MindMap.OnAfterRenderAsync] Initial visibility sync failed: {ex.Message}");
				}
			}
			finally
			{
				// Cleared on every exit, including failures, so a later render can retry the
				// start.
				_jsRuntimeInitializationInProgress = false;
			}
		}

		if (!_jsRuntimeInitialized)
		{
			Console.WriteLine("[MindMap.OnAfterRenderAsync] Skipping node sync - JS runtime not initialized.");
			return;
		}

		Console.WriteLine("[MindMap.OnAfterRenderAsync] Getting newNodes...");

		// Use SemaphoreSlim to prevent concurrent rendering (thread-safe)
		// Also check if board is currently loading to avoid flicker
		if (_isBoardLoading)
		{
			Console.WriteLine("[MindMap.OnAfterRenderAsync] Skipping - board loading in progress");
			return;
		}

		// WaitAsync(0) does not wait: if another pass holds the semaphore, this render skips node
		// sync instead of queueing behind it.
		if (!await _renderingSemaphore.WaitAsync(0))
		{
			Console.WriteLine("[MindMap.OnAfterRenderAsync] Skipping - another render is already in progress");
			return;
		}

		try
		{
			// Identify nodes that should be displayed on the upper layer (uses shared policy)
			// Exclude already rendered nodes to prevent duplicates and race conditions
			var allNodes = StateService.AllNodes;
			var newNodes = allNodes
				.Where(n => CanvasLayerPolicy.UsesUpperLayer(n))
				.Where(n => !renderedNodeIds.Contains(n.Id))
				.ToList();

			Console.WriteLine($"[MindMap.OnAfterRenderAsync] newNodes count: {newNodes.Count}");
			Console.WriteLine($"[MindMap.OnAfterRenderAsync] Checking newNodes.Any()...");

			if (newNodes.Any())
			{
				Console.WriteLine($"[MindMap] Entered if block. Adding {newNodes.Count} nodes to JS...");

				// Add nodes to renderedNodeIds BEFORE sending to JS to prevent race conditions
				// If a new render happens while JS is processing, the node won't be duplicated
				Console.WriteLine($"[MindMap] Adding node IDs to renderedNodeIds...");
				foreach (var node in newNodes)
				{
					// IDs are recorded before the notes are sent. A failed batch below leaves its
					// IDs recorded, so those notes are not resent on a later render.
					renderedNodeIds.Add(node.Id);
				}
				Console.WriteLine($"[MindMap] renderedNodeIds updated. Count: {renderedNodeIds.Count}");

				// Convert to JS-compatible payloads
				Console.WriteLine($"[MindMap] Creating payloads for {newNodes.Count} nodes...");
				var nodesJs = new List<object>();
				foreach (var n in newNodes)
				{
					var payload = CreateJsAddNodePayload(n, ShouldUseLightweightNewNodePayload(n));
					nodesJs.Add(payload);
				}
				Console.WriteLine($"[MindMap] All {nodesJs.Count} payloads created.");

				const int addNodesBatchSize = 1000;
				// Sends at most 1000 notes per call; for example, 2500 notes go as three batches
				// of 1000, 1000 and 500. A failing batch is logged and the loop moves on.
				for (int batchStart = 0; batchStart < nodesJs.Count; batchStart += addNodesBatchSize)
				{
					var batch = nodesJs.Skip(batchStart).Take(addNodesBatchSize).ToList();
					int nodeNum = (batchStart / addNodesBatchSize) + 1;
					int totalNodes = (int)Math.Ceiling(nodesJs.Count / (double)addNodesBatchSize);

					// newNodes and nodesJs share the same order, so batchStart picks the first
					// note of the current batch for the log line.
					var currentNode = newNodes[batchStart];
					var currentResponseLen = currentNode.Response?.Length ?? 0;
					Console.WriteLine($"[MindMap] Node {nodeNum}/{totalNodes}: Type={currentNode.ContentType}, ResponseLen={currentResponseLen}, Prompt={currentNode.Prompt?.Substring(0, Math.Min(30, currentNode.Prompt?.Length ?? 0))}...");

					try
					{
						Console.WriteLine($"[MindMap] Node {nodeNum}/{totalNodes}: Calling JS...");
						await JS.InvokeVoidAsync("mindMap.addNodes", batch);
						Console.WriteLine($"[MindMap] Node {nodeNum}/{totalNodes}: Completed.");

					}
					catch (Exception ex)
					{
						Console.WriteLine($"[MindMap] Node {nodeNum}/{totalNodes}: ERROR - {ex.Message}");
						// Continue with next batches - some nodes are better than none
					}

					if (batchStart + addNodesBatchSize < nodesJs.Count)
					{
						// Brief yield between JS interop bursts to avoid thundering herd.
						await Task.Delay(1);
					}
				}

				Console.WriteLine($"[MindMap] All nodes completed.");
				// Not awaited; images load after this method returns. The board being loaded is
				// used ahead of the current board.
				_ = LoadImagesInBackground(newNodes, StateService.CurrentBoardLoadTargetId ?? StateService.CurrentBoardId);
			}

			// Clean up orphaned entries from JS runtime recreations or hot-reloads
			var orphaned = renderedNodeIds.Where(id => !StateService.AllNodes.Any(n => n.Id == id && CanvasLayerPolicy.UsesUpperLayer(n))).ToList();
			foreach (var id in orphaned)
			{
				try
				{
					await JS.InvokeVoidAsync("mindMap.removeNode", id.ToString());
					renderedNodeIds.Remove(id);
				}
				catch { }
			}

			foreach (var node in newNodes)
			{
				// Strip IsNew for notes that already have a response or are loading
				// so a later update doesn't re-trigger the title animation.
				if (string.Equals(node.ContentType, "note", StringComparison.OrdinalIgnoreCase)
					&& (!string.IsNullOrWhiteSpace(node.Response) || node.IsLoading))
				{
					// Clearing IsNew here keeps such notes out of the edit selection below.
					if (node.Metadata is not null
						&& node.Metadata.TryGetValue("IsNew", out var newFlag)
						&& string.Equals(newFlag, "true", StringComparison.OrdinalIgnoreCase))
					{
						node.Metadata.Remove("IsNew");
					}
				}
			}

			// Trigger native edit state only for new, selected memos or notes without a response
			var nodeToEdit = newNodes.FirstOrDefault(n => 
				!n.IsLoading && (
					string.Equals(n.ContentType, "memo", StringComparison.OrdinalIgnoreCase) ||
					(string.Equals(n.ContentType, "note", StringComparison.OrdinalIgnoreCase) &&
					 string.IsNullOrWhiteSpace(n.Response))
				) &&
				StateService.SelectedNode?.Id == n.Id &&
				n.Metadata?.TryGetValue("IsNew", out var isNewFlag) == true &&
				string.Equals(isNewFlag, "true", StringComparison.OrdinalIgnoreCase));

			// Only the first match is opened for editing. IsNew is cleared only after editNode
			// succeeds; if it throws, the flag stays.
			if (nodeToEdit != null)
			{
				// Let the JS render settle before switching the node into editable mode.
				await Task.Delay(50);
				try
				{
					await JS.InvokeVoidAsync("mindMap.editNode", nodeToEdit.Id.ToString());
					nodeToEdit.Metadata.Remove("IsNew"); // Now it's safe to clear
				}
				catch { }
			}
		}
		finally
		{
			_renderingSemaphore.Release();
		}
	}

}
