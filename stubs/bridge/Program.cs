// Stand-in for the local companion program ("the bridge") that the web app reaches at Bridge:Url
// (default http://127.0.0.1:5147); that program is another product and cannot be had here. It
// answers the routes the app's bridge clients call, doing the file work on the folder given with
// --workspace. Codex runs go to the model server given with --llm (CodexRuns.cs); browser
// automation and web search answer that they are not available here.
//
//   dotnet run --project stubs/bridge/Bridge.csproj -- --urls http://127.0.0.1:5147 --workspace <folder> [--llm http://127.0.0.1:5199/v1]

Bridge.BridgeServer.Create(args).Run();
