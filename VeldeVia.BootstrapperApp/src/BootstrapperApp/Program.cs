namespace VeldeVia.BootstrapperApp;

using System;
using WixToolset.BootstrapperApplicationApi;

/// <summary>Entry point: hands the bootstrapper application to the install engine.</summary>
public static class Program
{
    /// <summary>
    /// Main's thread is marked as a multithreaded apartment, so any WPF window must run on its own
    /// STA thread.
    /// </summary>
    [MTAThread]
    public static void Main() =>
        ManagedBootstrapperApplication.Run(new VeldeViaBootstrapper());
}
