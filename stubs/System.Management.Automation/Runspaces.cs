// Stand-in for the Windows PowerShell host (System.Management.Automation), which cannot be
// hosted in a net48 process under Mono. It runs no script: Pipeline.Invoke records each script
// it was given, one line each, in the stand-ins' log (STUBS_LOG, default stubs.log) and returns
// no output.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace System.Management.Automation
{
    public class PSObject
    {
        public List<PSPropertyInfo> Properties { get; } = new List<PSPropertyInfo>();
    }

    public class PSPropertyInfo
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    public class Runspace
    {
        public void Open()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline();
        }

        public void Close()
        {
        }
    }

    public class CommandCollection : Collection<string>
    {
        public void AddScript(string scriptContents)
        {
            Add(scriptContents);
        }
    }

    public class Pipeline : IDisposable
    {
        public CommandCollection Commands { get; } = new CommandCollection();

        public Collection<PSObject> Invoke()
        {
            string log = Environment.GetEnvironmentVariable("STUBS_LOG");
            foreach (var script in Commands)
            {
                File.AppendAllText(string.IsNullOrEmpty(log) ? "stubs.log" : log, "powershell " + script + Environment.NewLine);
            }
            return new Collection<PSObject>();
        }

        public void Dispose()
        {
        }
    }
}
