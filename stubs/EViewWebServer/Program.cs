// Stand-in for the eView WebServer: see WebServerApp.cs.
using EViewWebServer;

WebServerApp.Build(args, out _).Run();
