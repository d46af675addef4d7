// Stand-in for an LLM provider, which cannot be had here: a server that speaks the OpenAI chat
// completions API and the Ollama API, so that the app's AI jobs run end to end when its AI settings
// point at it (Ollama endpoint http://127.0.0.1:5199, or an OpenAI-compatible base URL
// http://127.0.0.1:5199/v1). Each answer is composed from the prompt it gets: JSON in the shape the
// request names (response_format, Ollama's format, or a schema or example written in the prompt),
// else a short text built from the words of the last user message.
//
//   dotnet run --project stubs/llm/Llm.csproj -- --urls http://127.0.0.1:5199

Llm.LlmServer.Create(args).Run();
