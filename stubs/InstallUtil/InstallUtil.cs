// Stand-in for the host that runs installer assemblies (InstallUtil.exe, or a setup's custom
// actions): it creates each [RunInstaller(true)] class, fills Context.Parameters from
// /name=value arguments, calls Install then Commit (Rollback when Install throws), or Uninstall for /u.
// Usage: mono InstallUtil.exe [/u] /name=value ... path/to/assembly.dll
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

static class InstallUtil
{
    static int Main(string[] args)
    {
        bool uninstall = false;
        string assembly_path = null;
        var parameters = new Dictionary<string, string>();

        foreach (string arg in args)
        {
            int equals = arg.IndexOf('=');
            if (arg == "/u")
                uninstall = true;
            // On Linux the assembly path may start with '/' too, so parameters are told apart by '='.
            else if (arg.StartsWith("/") && equals > 0)
                parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
            else
                assembly_path = arg;
        }

        foreach (Type type in Assembly.LoadFrom(assembly_path).GetTypes())
        {
            var run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
            if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                continue;

            var installer = (Installer)Activator.CreateInstance(type);
            installer.Context = new InstallContext();
            foreach (var parameter in parameters)
                installer.Context.Parameters[parameter.Key] = parameter.Value;

            if (uninstall)
            {
                // No saved state is kept between runs.
                installer.Uninstall(null);
                continue;
            }

            var state = new Hashtable();
            try
            {
                installer.Install(state);
                installer.Commit(state);
            }
            catch (Exception e)
            {
                installer.Rollback(state);
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
        return 0;
    }
}
