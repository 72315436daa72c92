/*
 * Builds the app host for the App component from the command-line arguments, then runs it.
 */
using BridaVan.AgentOS.ApiExplorer.Components;
using BridaVan.AgentOS.Blazor;

BlazorAppHost.Build<App>(args).Run();
