// Stand-in for the app's web API server: the entry point. See ApiServerApp.cs for the routes.
TelraNor.ApiServer.ApiServerApp.Build(args).Run();
