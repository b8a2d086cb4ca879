/*
 * Runs PowerShell command text in a new local runspace. Every string in the list is added as its
 * own script to one pipeline, and the pipeline is invoked once. The single-string overload wraps
 * its argument in a one-element list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Text;
using LanvoFen.Utility.IO;


namespace LanvoFen
{
    public class PowerShell
    {
        /// <summary>
        /// Runs all scripts in one pipeline. Output is collected but discarded, and an error is
        /// written to the error log, not passed to the caller.
        /// </summary>
        public static void RunScript(List<string> scripts)
        {
            try
            {
                // Each call opens and closes its own runspace, so no state carries over between
                // calls.
                Runspace rs = RunspaceFactory.CreateRunspace();
                rs.Open();
                Pipeline pl = rs.CreatePipeline();
                foreach (var script in scripts)
                {
                    pl.Commands.AddScript(script);
                }
                Collection<System.Management.Automation.PSObject> res = pl.Invoke();
                rs.Close();

                StringBuilder str = new StringBuilder();
                // Each output object's properties become Name:Value lines. A property whose value
                // cannot be turned into text, including a null value, gets a fixed placeholder
                // instead.
                foreach (var menber in res)
                {
                    foreach (var p in menber.Properties)
                    {
                        string v = "";
                        try
                        {
                            v = p.Value.ToString();
                        }
                        catch
                        {
                            v = "获取属性失败";
                        }
                        str.AppendLine(p.Name + ":" + v);
                    }
                }
                pl.Dispose();
            }
            catch (System.Exception e)
            {
                Log.WriteTxtLog("\r\n运行PowerShell脚本出错：" + e.Message);
            }

        }
        /// <summary>
        /// Runs one script through the list overload.
        /// </summary>
        public static void RunScript(string script)
        {
            List<string> list = new List<string>();
            list.Add(script);
            RunScript(list);
        }
    }
}
