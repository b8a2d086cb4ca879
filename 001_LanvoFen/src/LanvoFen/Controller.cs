/*
 * Carries out provisioning actions passed in as a Hashtable. BuildAndRunScript reads the Action
 * key and hands the table to one of five routines: initialization, administrator password change,
 * remote desktop port change, network address setup, or running a program from the CD-ROM. Address
 * values are stripped of unexpected characters and then applied in one of two ways: PowerShell
 * commands if a PowerShell engine of version 5 or later is registered, otherwise a generated netsh
 * batch file. Port and disk settings become batch files under c:\ that are run and then deleted.
 * Each action ends by ejecting the disc labelled FastOSAPI, except that ExecFile stops before that
 * when it finds no ready CD-ROM or no matching file. Init also waits for both adapters to appear,
 * sets up data disks and reboots.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using LanvoFen.String;
using LanvoFen.Utility.IO;
using LanvoFen.Utility.Object;
using Microsoft.Win32;
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace LanvoFen
{
    public class Controller
    {
        /// <summary>
        /// Binds the ANSI entry point of the MCI command API. opendor calls it with a null buffer
        /// and zero length because it needs no reply, and it ignores the return code.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "mciSendStringA")]
        private static extern int mciSendString(string mciCommand,
           StringBuilder returnValue, //返回值的缓冲区
           int returnLength, //返回值的长度
           IntPtr callback //回调窗口句柄
           );

        /// <summary>
        /// 是否能用powershell
        /// </summary>
        /// <returns></returns>
        static private bool UsePS()
        {
            // A missing HKLM\SOFTWARE\Microsoft key counts as no PowerShell, so SetIPV2 then uses
            // the netsh batch path.
            var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft");
            if (key == null)
                return false;
            string[] subkeyNames = key.GetSubKeyNames();
            // The PowerShell key holds one subkey per engine, named by number. Only the subkeys
            // below it are inspected.
            if (Array.IndexOf(subkeyNames, "PowerShell") > -1)
            {
                var microsoft_PowerShellKey = key.OpenSubKey("PowerShell");
                string[] PowerShellKeys = microsoft_PowerShellKey.GetSubKeyNames();
                
                foreach (var item in PowerShellKeys)
                { 
                    // Engine subkey "3" also covers later 3.x-based installs, so its
                    // PowerShellEngine\PowerShellVersion value is checked. For example,
                    // "5.1.14393.0" has first character 5 and gives true, while "3.0" gives 3 and
                    // is skipped.
                    if (ToObj.GetInt32(item, 0) == 3)
                    {
                        var subpowerShell = microsoft_PowerShellKey.OpenSubKey(item + @"\PowerShellEngine");
                        string ver = subpowerShell.GetValue("PowerShellVersion").ToString();
                        if (ToObj.GetInt32(ver.Substring(0, 1), 0) >= 5)
                        {
                            return true;
                        }

                    }
                    else if (ToObj.GetInt32(item, 0) > 3)//一般情况下没有比4版本更高的，如果有。肯定是OK版本
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        //触发器
        public static void BuildAndRunScript(Hashtable data)
        {
            // A Hashtable returns null for a missing key, so a request without Action makes
            // ToString throw. The catch then returns without doing anything or logging.
            string action = "";
            try
            {
                action = data["Action"].ToString();

            }
            catch
            {
                return;
            }
            // An Action value not listed here falls through with no effect.
            switch (action)
            {
                case "Init":
                    // Init runs on a thread-pool thread through the delegate's BeginInvoke, so
                    // this method returns at once. InitCVMEnd completes the call. Every other
                    // action runs to completion on the caller's thread.
                    InitCVMHandel handel = new InitCVMHandel(InitCVM);
                    //启动异步计算
                    handel.BeginInvoke(data, new AsyncCallback(InitCVMEnd), null);
                    break;
                case "SetPWD":
                    SetPWD(data);
                    break;
                case "ChangePort":
                    ChangePort(data);
                    break;
                case "SetIP":
                    SetIPV2(data, true);
                    break;
                case "ExecFile":
                    ExecFile(data);
                    break;
            }
        }

        private static void ExecFile(Hashtable data)
        {
            // If FileName is missing, the error is logged and the name stays empty, so the search
            // below looks for files named just ".bat" and ".exe".
            string fileName = "";
            try
            {
                fileName = data["FileName"].ToString();
            }
            catch (Exception e)
            {
                
                var logStr = @"
----------------
运行程序出错
----------------
错误信息：{0}
----------------
原始参数：{1}
----------------
";
                Log.WriteTxtLog(string.Format(logStr, e.Message, DataToLogJson(data)));
            }
            string driver = "";
            // Uses the first ready CD-ROM in the order GetDrives returns them. With none ready,
            // the method returns before running or ejecting anything.
            var drivers = System.IO.DriveInfo.GetDrives();
            foreach (var d in drivers)
            {
                if (d.DriveType == System.IO.DriveType.CDRom&&d.IsReady==true)
                {
                    driver = d.Name;
                    break;
                }
            }
            if (string.IsNullOrEmpty(driver))
                return;
            string exeType = "";
            // Each candidate is resolved under the drive root. A name that resolves outside the
            // root gives null and is treated as absent.
            string batPath = ResolveOnDrive(driver, fileName + ".bat");
            string exePath = ResolveOnDrive(driver, fileName + ".exe");
            string targetPath = "";
            // When both files exist, the .bat is preferred over the .exe.
            if (batPath != null && System.IO.File.Exists(batPath))
            {
                exeType = ".bat";
                targetPath = batPath;
            }else if(exePath != null && System.IO.File.Exists(exePath))
            {
                exeType = ".exe";
                targetPath = exePath;
            }
            if (exeType == "")
                return;

            Process process = new Process();
            process.StartInfo.WorkingDirectory = driver + "\\";
            process.StartInfo.FileName = targetPath;
            process.StartInfo.Arguments = "10";
            process.Start();
            // Blocks until the started program exits, so the disc stays in the drive while the
            // program runs.
            process.WaitForExit();
            process.Close();
            // Ejects the disc found by its FastOSAPI label. This is looked up separately from the
            // drive chosen above.
            var vsn = GetVolumeLabel("FastOSAPI");
            opendor(vsn);
        }

        /// <summary>
        /// Returns the full path only if it stays under root, and null otherwise or when the path
        /// cannot be built. For example, root "D:\" with "setup.bat" gives "D:\setup.bat". With
        /// "C:\x.bat", Path.Combine keeps the rooted second argument, so the result is not under
        /// "D:\" and null is returned.
        /// </summary>
        private static string ResolveOnDrive(string root, string relativeName)
        {
            try
            {
                string baseDir = Path.GetFullPath(root);
                // The trailing separator is added so the prefix test compares a whole directory
                // name, not just leading characters.
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseDir += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(Path.Combine(baseDir, relativeName));
                return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch
            {
                return null;
            }
        }

        private static void InitCVMEnd(IAsyncResult result)
        {
            // The IAsyncResult from a delegate's BeginInvoke is a remoting AsyncResult, which
            // gives back the delegate so EndInvoke can finish the call. An exception thrown by
            // InitCVM surfaces again at EndInvoke, on this callback thread.
            InitCVMHandel e = (InitCVMHandel)((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate;
            e.EndInvoke(result);
        }

        /// <summary> 
        /// 将点分式的子网掩码转换为整数值,计算某个子网比特数 
        /// </summary> 
        /// <param name="netMask"></param> 
        /// <returns></returns> 
        private static int calcNetMaskInt(string netMask)
        {
            StringBuilder sbBin;
            string strBin;
            int intSum = 0;
            int intCount = 0;

            string[] netMaskArray = netMask.Split('.');

            for (int i = 0; i < netMaskArray.Length; i++)
            {
                sbBin = toBin(int.Parse(netMaskArray[i]));
                char[] s2 = sbBin.ToString().ToCharArray();
                Array.Reverse(s2);
                strBin = new string(s2);
                intCount = 0;

                // Each IndexOf jumps to the next '1' at or after j, and the loop's j++ steps past
                // it, so intCount ends as the number of ones. Reversing the digits beforehand does
                // not change this count.
                for (int j = 0; j < strBin.Length; j++)
                {
                    j = strBin.IndexOf('1', j);
                    if (j == -1)
                    {
                        break;
                    }
                    intCount++;
                }

                intSum += intCount;
            }

            return intSum;
        }

        /// <summary> 
        /// 将当前十进制数转换为二进制 
        /// </summary> 
        /// <param name="x"></param> 
        /// <returns></returns> 
        private static StringBuilder toBin(int x)
        {
            // Digits come out least significant first. For example, 6 gives "011", and 0 gives "0"
            // because the first digit is appended before the loop.
            StringBuilder sb = new StringBuilder();
            sb.Append(x % 2);
            x /= 2;
            while (x > 0)
            {
                sb.Append(x % 2);
                x /= 2;
            }

            return sb;
        }
        /// <summary>
        /// 通bat方式设置ip
        /// </summary>
        /// <param name="ExtranetMACAddress"></param>
        /// <param name="ExtranetIP"></param>
        /// <param name="ExtranetDNS"></param>
        /// <param name="IntranetMACAddress"></param>
        /// <param name="IntranetIP"></param>
        /// <param name="IntranetGateway"></param>
        /// <param name="IntranetSubIP"></param>
        /// <param name="IntranetDNS"></param>
        private static void SetIPByBat(string ExtranetMACAddress, CVMIPModel[] ExtranetIP, CVMIPModel[] ExtranetIPV6, string ExtranetDNS,string ExtranetDNSV6,
            string IntranetMACAddress,string IntranetIP,string IntranetGateway,string IntranetSubIP, string IntranetDNS)
        {            
            // Commands for every matching adapter go into this one string, in the order WMI lists
            // adapters, and are run as a single batch at the end.
            string strValues = "";
            //building sNetwordAdapterSetting
            ManagementClass wmiMC = new ManagementClass("Win32_NetworkAdapter");
            ManagementObjectCollection wmiMOC = wmiMC.GetInstances();
            foreach (var wmiMO in wmiMOC)
            {
                // Adapters without an interface index or connection name are skipped, as are index
                // 0 and an empty name.
                if (wmiMO["InterfaceIndex"] == null || wmiMO["NetConnectionID"] == null) continue;
                int Index = ToObj.GetInt32(wmiMO["InterfaceIndex"].ToString(), 0);
                string ConnectName = (string)wmiMO["NetConnectionID"];

                if (Index == 0 || string.IsNullOrEmpty(ConnectName)) continue;
                // MAC addresses are compared without colons and ignoring case. An adapter matching
                // both the external and internal MAC gets both blocks of commands.
                if (wmiMO["MACAddress"].ToString().Replace(":", "").ToLower().Equals(ExtranetMACAddress.Replace(":", "").ToLower())) //找到外网IP的网卡
                {
                    //先重设IP
                    // Resets the adapter to DHCP, clears its IPv6 state and bounces it, so that
                    // the static settings below replace the old ones rather than add to them.
                    string strValue = "netsh interface ip set address {0} dhcp\r\nnetsh interface ipv6 reset interface={0}\r\nnetsh interface set interface \"{1}\" disabled\r\nnetsh interface set interface \"{1}\" enabled\r\n";
                    strValue = string.Format(strValue, Index, ConnectName);
                    strValues += strValue;

                    if (ExtranetIP.Length > 0)
                    {
                        List<string> gateways = new List<string>();
                        for (int i = 0; i < ExtranetIP.Length; i++)
                        {
                            CVMIPModel ExtIP = ExtranetIP[i];
                            var isDefaultGateway = "";
                            //只允许设置defaultGateway一次
                            if (gateways.Contains(ExtranetIP[i].Gateway))
                            {
                                isDefaultGateway = "";
                            }
                            else
                            {
                                isDefaultGateway = "gateway=" + ExtranetIP[i].Gateway + " gwmetric=1";
                                gateways.Add(ExtranetIP[i].Gateway);
                            }
                            strValue = "netsh interface ip {1} address name={0} {5} addr={2} mask={3} {4}\r\n";
                            // The first address uses "set ... source=static", which replaces what
                            // the adapter has. Later addresses use "add". For example, index 12
                            // gives "netsh interface ip set address name=12 source=static addr=...
                            // mask=... gateway=... gwmetric=1".
                            strValue = string.Format(strValue, Index, i == 0 ? "set" : "add", ExtIP.IP, ExtIP.Mask, isDefaultGateway, i == 0 ? "source=static" : "");
                            strValues += strValue;
                        }
                        // Only the first two comma-separated servers are used, as primary and
                        // index 2. Any further entries are dropped.
                        string[] DNS = ExtranetDNS.Split(',');
                        strValue = "netsh interface ip set dns name={0} source=static addr=" + DNS[0] + " register=primary validate=no" + Environment.NewLine;
                        if (DNS.Length > 1)
                        {
                            strValue += "netsh interface ip add dns name={0} addr=" + DNS[1] + " index=2 validate=no" + Environment.NewLine;
                        }
                        strValue = string.Format(strValue, Index);
                        strValues += strValue;
                    }
                    //ipv6
                    if (ExtranetIPV6.Length > 0)
                    {
                        for (int i = 0; i < ExtranetIPV6.Length; i++)
                        {
                            CVMIPModel ExtIP = ExtranetIPV6[i];
                            // Every IPv6 address also adds a default route ::/0 through its own
                            // gateway. Mask is used as the prefix length, so IP 2001:db8::10 with
                            // Mask 64 becomes "2001:db8::10/64".
                            strValue = "netsh interface ipv6 {1} address interface={0} addr={2}\r\nnetsh interface ipv6 add route ::/0 interface={0} nexthop={3}\r\n";
                            strValue = string.Format(strValue, Index, i == 0 ? "set" : "add", ExtIP.IP + "/" + ExtIP.Mask,ExtIP.Gateway);
                            strValues += strValue;
                        }
                        //设置DNS
                        string[] DNS = ExtranetDNSV6.Split(',');
                        strValue = "netsh interface ipv6 set dnsservers name={0} source=static address="+ DNS[0] + " register=primary validate=no" + Environment.NewLine;
                        if(DNS.Length>1)
                        {
                            strValue += "netsh interface ipv6 add dnsservers name={0} address="+ DNS[1] + " index=2 validate=no" + Environment.NewLine;
                        }
                        strValue = string.Format(strValue, Index);
                        strValues += strValue;

                    }
                }
                if (wmiMO["MACAddress"].ToString().Replace(":", "").ToLower().Equals(IntranetMACAddress.Replace(":", "").ToLower())) //找到内网IP的网卡
                {
                    //先重设IP
                    var strValue = "netsh int ip set addr {0} dhcp\r\n";
                    strValue = string.Format(strValue, Index);
                    strValues += strValue;
                    //再设置指定的IP        
                    strValue = "netsh interface ip {1} address name={0} source=static addr={2} mask={3} gateway={4} gwmetric=1\r\n";
                    strValue = string.Format(strValue, Index, "set", IntranetIP, IntranetSubIP, IntranetGateway);
                    strValues += strValue;

                    //设置DNS
                    string[] DNS = IntranetDNS.Split(',');
                    strValue = "netsh interface ip set dns name={0} source=static addr=" + DNS[0] + " register=primary validate=no" + Environment.NewLine;
                    if (DNS.Length > 1)
                    {
                        strValue += "netsh interface ip add dns name={0} addr=" + DNS[1] + " index=2 validate=no" + Environment.NewLine;
                    }
                    strValue = string.Format(strValue, Index);
                    strValues += strValue;
                }
            }
            // "del %0%" makes the batch delete its own file as its last step.
            strValues +=
            @"
            del %0%
            ";
            // Encoding.Default writes the system ANSI code page, which cmd reads. The fixed path
            // is overwritten on each call.
            System.IO.File.WriteAllText(@"c:\setip.bat", strValues, Encoding.Default);
            string errMSG = "";
            // Blocks until the batch finishes. The returned output and errMSG are not inspected.
            ExcuteBatFile(@"c:\setip.bat", ref errMSG);
            // Removes the file if the batch's own delete did not run. A failure to delete is
            // ignored.
            if (System.IO.File.Exists(@"c:\setip.bat"))
            {
                try
                {
                    System.IO.File.Delete(@"c:\setip.bat");
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// 通powershell方式设置ip
        /// </summary>
        /// <param name="ExtranetMACAddress"></param>
        /// <param name="ExtranetIP"></param>
        /// <param name="ExtranetDNS"></param>
        /// <param name="IntranetMACAddress"></param>
        /// <param name="IntranetIP"></param>
        /// <param name="IntranetGateway"></param>
        /// <param name="IntranetSubIP"></param>
        /// <param name="IntranetDNS"></param>
        private static void SetIPByPS(string ExtranetMACAddress, CVMIPModel[] ExtranetIP, CVMIPModel[] ExtranetIPV6, string ExtranetDNS, string ExtranetDNSV6,
            string IntranetMACAddress, string IntranetIP, string IntranetGateway, string IntranetSubIP, string IntranetDNS)
        {
            // Commands for all matching adapters are collected here and run together in one
            // pipeline after the loop.
            List<string> strValues = new List<string>();
            ManagementClass wmiMC = new ManagementClass("Win32_NetworkAdapter");
            ManagementObjectCollection wmiMOC = wmiMC.GetInstances();
            foreach (var wmiMO in wmiMOC)
            {
                if (wmiMO["InterfaceIndex"] == null || wmiMO["NetConnectionID"] == null) continue;
                int Index = ToObj.GetInt32(wmiMO["InterfaceIndex"].ToString(), 0);
                string ConnectName = (string)wmiMO["NetConnectionID"];

                if (Index == 0 || string.IsNullOrEmpty(ConnectName)) continue;
                if (wmiMO["MACAddress"].ToString().Replace(":", "").ToLower().Equals(ExtranetMACAddress.Replace(":", "").ToLower())) //找到外网IP的网卡
                {
                    //先重设IP
                    strValues.Add("Remove-NetIPAddress -InterfaceIndex "+Index+" -Confirm:$false");
                    strValues.Add("Remove-NetRoute -InterfaceIndex " + Index + " -Confirm:$false");
                    strValues.Add("Set-DnsClientServerAddress -InterfaceIndex " + Index + " -ResetServerAddress");
                    strValues.Add("Set-NetIPInterface -InterfaceIndex " + Index + " -Dhcp Disabled");
                    strValues.Add("Get-NetAdapter -InterfaceIndex " + Index + "|Restart-NetAdapter");

                    if (ExtranetIP.Length > 0)
                    {
                        List<string> gateways = new List<string>();
                        for (int i = 0; i < ExtranetIP.Length; i++)
                        {
                            var isDefaultGateway = "";
                            //只允许设置defaultGateway一次
                            if (gateways.Contains(ExtranetIP[i].Gateway))
                            {
                                isDefaultGateway = "";
                            }
                            else
                            {
                                isDefaultGateway = " -DefaultGateway " + ExtranetIP[i].Gateway ;
                                gateways.Add(ExtranetIP[i].Gateway);
                            }
                            strValues.Add("New-NetIPAddress -InterfaceIndex " + Index + " -IPAddress " + ExtranetIP[i].IP + " -PrefixLength " + calcNetMaskInt(ExtranetIP[i].Mask) + isDefaultGateway);
                        }
                        string[] DNS = ExtranetDNS.Split(',');
                        strValues.Add("Set-DnsClientServerAddress -InterfaceIndex " + Index + " -ServerAddress(\"" + string.Join("\",\"", DNS) + "\")");                        
                    }
                    //ipv6
                    if (ExtranetIPV6.Length > 0)
                    {
                        // IPv6 gateways are deduplicated separately from IPv4 ones, so one gateway
                        // value can still be the default in each family.
                        List<string> gateways = new List<string>();
                        for (int i = 0; i < ExtranetIPV6.Length; i++)
                        {
                            var isDefaultGateway = "";
                            //只允许设置defaultGateway一次
                            if (gateways.Contains(ExtranetIPV6[i].Gateway))
                            {
                                isDefaultGateway = "";
                            }
                            else
                            {
                                isDefaultGateway = " -DefaultGateway " + ExtranetIPV6[i].Gateway ;
                                gateways.Add(ExtranetIPV6[i].Gateway);
                            }
                            // IPv6 Mask is already a prefix length and is passed through
                            // unchanged.
                            strValues.Add("New-NetIPAddress -InterfaceIndex " + Index + " -IPAddress " + ExtranetIPV6[i].IP + " -PrefixLength " + ExtranetIPV6[i].Mask + isDefaultGateway);
                        }
                        string[] DNS = ExtranetDNSV6.Split(',');
                        strValues.Add("Set-DnsClientServerAddress -InterfaceIndex " + Index + " -ServerAddress(\"" + string.Join("\",\"", DNS) + "\")");
                    }
                }
                if (wmiMO["MACAddress"].ToString().Replace(":", "").ToLower().Equals(IntranetMACAddress.Replace(":", "").ToLower())) //找到内网IP的网卡
                {
                    //先重设IP
                    strValues.Add("Remove-NetIPAddress -InterfaceIndex " + Index + " -Confirm:$false");
                    strValues.Add("Remove-NetRoute -InterfaceIndex " + Index + " -Confirm:$false");
                    strValues.Add("Set-DnsClientServerAddress -InterfaceIndex " + Index + " -ResetServerAddress");
                    strValues.Add("Set-NetIPInterface -InterfaceIndex " + Index + " -Dhcp Disabled");
                      
                    strValues.Add("Get-NetAdapter -InterfaceIndex " + Index + "|Restart-NetAdapter");
                    //再设置指定的IP        
                    strValues.Add("New-NetIPAddress -InterfaceIndex " + Index + " -IPAddress " + IntranetIP + " -PrefixLength " + calcNetMaskInt(IntranetSubIP));
                    //设置DNS
                    string[] DNS = IntranetDNS.Split(',');
                    strValues.Add("Set-DnsClientServerAddress -InterfaceIndex " + Index + " -ServerAddress(\""+ string.Join("\",\"", DNS)+"\")");
                }
            }
            // All collected commands run in one call. RunScript logs failures itself and reports
            // nothing back.
            PowerShell.RunScript(strValues);
        }

        /// <summary>
        /// 设置ip
        /// </summary>
        /// <param name="data"></param>
        /// <param name="ExitCD"></param>
        private static void SetIPV2(Hashtable data,bool ExitCD)
        {
            // These empty defaults are what the commands get for any field not read before an
            // exception.
            string extMacAdd = "";
            CVMIPModel[] extIP=new CVMIPModel[0];
            CVMIPModel[] extIPV6=new CVMIPModel[0];

            string extDNS = "";
            string extDNSV6 = "";
            
            string intMacAdd = "";
            string intIP = "";
            string intSubIP = "";
            string intGateway = "";
            string intDNS = "";
            try
            {
                // A missing DNS key counts as empty and takes the default. Any other missing key
                // throws and the remaining fields keep their empty defaults. The partly read values
                // are still applied below.
                extMacAdd = data["ExtranetMACAddress"].ToString();
                if (data.ContainsKey("ExtranetIP"))
                {
                    // Round-tripping through JSON turns whatever object the request holds into
                    // CVMIPModel[].
                    extIP = data["ExtranetIP"].ObjToJson().JsonToObj<CVMIPModel[]>();
                }
                if(data.ContainsKey("ExtranetIPV6"))
                {
                    extIPV6 = data["ExtranetIPV6"].ObjToJson().JsonToObj<CVMIPModel[]>();
                }
                
                // The null-conditional turns a missing DNS key into null, and then into the
                // default server pair.
                extDNS = data["ExtranetDNS"]?.ToString();
                if (string.IsNullOrEmpty(extDNS))
                    extDNS = "8.8.8.8,8.8.4.4";
                extDNSV6 = data["ExtranetDNSV6"]?.ToString();
                if (string.IsNullOrEmpty(extDNSV6))
                    extDNSV6 = "2001:4860:4860::8888,2001:4860:4860::8844";
                intMacAdd = data["IntranetMACAddress"].ToString();
                intIP = data["IntranetIP"].ToString();
                intSubIP = data["IntranetSubIP"].ToString();
                intGateway = data["IntranetGateway"].ToString();
                intDNS = data["IntranetDNS"]?.ToString();
                if (string.IsNullOrEmpty(intDNS))
                    intDNS = "8.8.8.8,8.8.4.4";

            }
            catch (Exception e)
            {
               
                var logStr = @"
----------------
设置IP出错
----------------
错误信息：{0}
----------------
原始参数：{1}
----------------
";
                Log.WriteTxtLog(string.Format(logStr, e.Message, DataToLogJson(data)));
            }

            // Cleaning runs after defaults are applied and before any command is built. extMacAdd
            // and intMacAdd are not cleaned, because they are only compared.
            CleanIPModels(extIP);
            CleanIPModels(extIPV6);
            extDNS = CleanAddress(extDNS);
            extDNSV6 = CleanAddress(extDNSV6);
            intIP = CleanAddress(intIP);
            intSubIP = CleanAddress(intSubIP);
            intGateway = CleanAddress(intGateway);
            intDNS = CleanAddress(intDNS);

            if (!UsePS())
            {
               
                SetIPByBat(extMacAdd, extIP, extIPV6, extDNS, extDNSV6, intMacAdd, intIP, intGateway, intSubIP, intDNS);
            }
            else
            {
                
                SetIPByPS(extMacAdd, extIP, extIPV6, extDNS, extDNSV6, intMacAdd, intIP, intGateway, intSubIP, intDNS);
            }
            // Init passes false, so the disc is ejected once, at the very end of initialization,
            // and not here.
            if (ExitCD)
            {
                string vsn = GetVolumeLabel("FastOSAPI");
                opendor(vsn);
            }
            

        }

        /// <summary>
        /// Cleans the models in place. A null array or null entry is skipped.
        /// </summary>
        private static void CleanIPModels(CVMIPModel[] models)
        {
            if (models == null)
                return;
            foreach (var model in models)
            {
                if (model == null)
                    continue;
                model.IP = CleanAddress(model.IP);
                model.Mask = CleanAddress(model.Mask);
                model.Gateway = CleanAddress(model.Gateway);
            }
        }

        private static string CleanAddress(string value)
        {
            if (value == null)
                return null;
            return Regex.Replace(value, @"[^0-9A-Fa-f\.:/,%]", "");
        }

        private static string DataToLogJson(Hashtable data)
        {
            if (data == null)
                return "";
            // Clone is shallow, but removing ObjPassword from the copy keeps the password out of
            // the log and leaves the caller's table unchanged.
            Hashtable copy = (Hashtable)data.Clone();
            copy.Remove("ObjPassword");
            return copy.ObjToJson();
        }

        private static void ChangePort(Hashtable data)
        {
            int port=0;
            try
            {
                // A missing RemotePort throws here. The error is logged and port stays 0, which
                // then becomes 3389.
                port = ToObj.GetInt32(data["RemotePort"].ToString(), 0);
            }
            catch(Exception e)
            {                
                var logStr = @"
----------------
修改端口出错
----------------
错误信息：{0}
----------------
原始参数：{1}
----------------
";           
                Log.WriteTxtLog(string.Format(logStr, e.Message, DataToLogJson(data)));
                
            }
            if(port==0)
            {
                port = 3389;
            }
            // The same registry and service commands are used by InitCVM. The file is then run and
            // deleted as in SetIPByBat.
            string CmdSetPort = BuildRemoteBatStr(port);
            
            CmdSetPort += @"
            del %0%
            ";
            System.IO.File.WriteAllText(@"c:\setport.bat", CmdSetPort, Encoding.Default);
            string errMSG = "";
            ExcuteBatFile(@"c:\setport.bat", ref errMSG);
            if (System.IO.File.Exists(@"c:\setport.bat"))
            {
                try
                {
                    System.IO.File.Delete(@"c:\setport.bat");
                }
                catch
                {

                }
            }

            
            //弹光驱
            string vsn = GetVolumeLabel("FastOSAPI");
            opendor(vsn);
        }

        private static void SetPWD(Hashtable data)
        {
            try
            {
                // Sets the password of the account named "administrator". A missing key or a
                // failed change is logged, and the disc is ejected either way.
                string pwd = data["ObjPassword"].ToString();
                ServiceHelper.ChangeNTUserPwd("administrator", pwd);
            }
            catch (Exception e)
            {
                var logStr = @"
----------------
修改管理员密码出错
----------------
错误信息：{0}
----------------
原始参数：{1}
----------------
";     
                Log.WriteTxtLog(string.Format(logStr, e.Message, DataToLogJson(data)));
            }
            //弹光驱
            string vsn = GetVolumeLabel("FastOSAPI");
            opendor(vsn);
        }

        /// <summary>
        /// Signature matching InitCVM, used only so BuildAndRunScript can start it with
        /// BeginInvoke.
        /// </summary>
        private delegate void InitCVMHandel(Hashtable data);
        /// <summary>
        /// Steps run in a fixed order: password, then wait for both adapters, then addresses, then
        /// a disk-and-port batch, then eject, then reboot.
        /// </summary>
        private static void InitCVM(Hashtable data)
        {
            int diskNum = 0;
            int port = 3389;
            string ExtranetMACAddress="";
            string IntranetMACAddress = "";
            string objPWD = "";
            try
            {
                // A missing port or disk count takes the default, so the keys after them are read.
                port = ToObj.GetInt32(data["RemotePort"]?.ToString(), 0);
                diskNum = ToObj.GetInt32(data["DataDiskNum"]?.ToString(), 0);
                ExtranetMACAddress = data["ExtranetMACAddress"].ToString();
                IntranetMACAddress = data["IntranetMACAddress"].ToString();
                objPWD = data["ObjPassword"].ToString();
            }
            catch(Exception e)
            {
                var logStr = @"
----------------
初始化出错
----------------
错误信息：{0}
----------------
原始参数：{1}
----------------
"; 
                Log.WriteTxtLog(string.Format(logStr, e.Message, DataToLogJson(data)));
            }
            // A password that could not be read is left unchanged rather than set to empty.
            if (!string.IsNullOrEmpty(objPWD))
                ServiceHelper.ChangeNTUserPwd("administrator", objPWD);
            //等待内外网网卡就绪
            while (true)
            {
                // Flags are reset on every pass, and only Ethernet interfaces count. The loop has
                // no exit other than seeing both MAC addresses.
                int extFlag = 0;
                int intFlag = 0;
                var networks = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in networks)
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        var currMAC = ni.GetPhysicalAddress().ToString().ToLower().Replace(":", "");
                        if (currMAC == (ExtranetMACAddress.ToLower().Replace(":", "")))
                        {
                            extFlag = 1;
                        }
                        if (currMAC == (IntranetMACAddress.ToLower().Replace(":", "")))
                        {
                            intFlag = 1;
                        }
                    }
                }
                if (extFlag == 1 && intFlag == 1)
                {
                    break;
                }
            }

            // Addresses are set only after both adapters exist, because SetIPV2 looks them up by
            // MAC.
            SetIPV2(data,false);

            // BuildDiskBatStr also writes its diskpart script files right away, before the batch
            // that uses them runs.
            string DiskSetStr = BuildDiskBatStr(diskNum);
            string RemotePortSetStr = BuildRemoteBatStr(port);

            // The batch begins with a 30-second wait before the disk and port commands.
            string CmdSetPort = "\r\ntimeout /nobreak /t 30\r\n";
            CmdSetPort += DiskSetStr + RemotePortSetStr;
            CmdSetPort += "\r\ndel %0%\r\nexit\r\n            ";
            System.IO.File.WriteAllText(@"c:\sysinit.bat", CmdSetPort, Encoding.Default);
            //系统适配
            string errMSG="";
            // Blocks until the batch has finished, so the eject and reboot come after it.
            ExcuteBatFile(@"c:\sysinit.bat", ref errMSG);
            if (System.IO.File.Exists(@"c:\sysinit.bat"))
            {
                try
                {
                    System.IO.File.Delete(@"c:\sysinit.bat");
                }
                catch
                {

                }
            }
            //弹光驱
            string vsn = GetVolumeLabel("FastOSAPI");     
            opendor(vsn);
            // Reboot is the last step, after the disc has been ejected.
            ServiceHelper.Reboot();
        }

        /// <summary>
        /// Returns stdout, then "|||||", then stderr. If anything throws, it returns only the
        /// exception message. A null errMsg is rejected this way too.
        /// </summary>
        private static string ExcuteBatFile(string batPath, ref string errMsg)
        {
            try
            {
                if (errMsg == null) throw new ArgumentNullException("errMsg");
                string result;
                using (Process process = new Process())
                {
                    FileInfo file = new FileInfo(batPath);
                    if (file.Directory != null)
                    {
                        process.StartInfo.WorkingDirectory = file.Directory.FullName;
                    }

                    process.StartInfo.FileName = batPath;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;

                    process.Start();
                    // Stderr is read asynchronously while stdout is read to the end. This way
                    // neither redirected pipe can fill up and stall the batch while the other is
                    // being read.
                    var errorTask = process.StandardError.ReadToEndAsync();
                    result = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    errMsg = errorTask.Result;
                }

                return result + "|||||" + errMsg;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private static string BuildDiskBatStr(int DataDiskNum)
        {
            // On OS major version 5 or lower, no disk commands are produced and no script files
            // are written.
            if (Environment.OSVersion.Version.Major <= 5)//2003
                return "";
            string s = "";

            // The letter table skips c and f and has 21 entries, so DataDiskNum above 21 indexes
            // past it and throws.
            string[] words = { "d", "e", "g", "h", "i", "j", "k", "l", "m", "n", "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y" };

            for (int i = 0; i < DataDiskNum; i++)
            {
                string word = words[i];
                // For letter d: if "dir d:" succeeds, the drive already exists and diskpart is
                // skipped. In both cases the script file is deleted afterwards.
                string cmd = "dir {0}:\r\nif %errorlevel%==0 goto clearup{0}\r\ndiskpart /s c:\\autodisk_{0}.txt\r\n:clearup{0}\r\ndel c:\\autodisk_{0}.txt\r\n";
                cmd = string.Format(cmd, word);
                s += cmd;
                string text = "\r\nselect disk {0}\r\noffline disk\r\nonline disk\r\nattributes disk clear readonly\r\ncreate partition primary\r\nassign letter {1}\r\nexit\r\n";
                // Data disk i is disk number i+1, so disk 0 is never selected. For example,
                // DataDiskNum 2 prepares disk 1 as d and disk 2 as e.
                text = string.Format(text, i + 1, word);
                System.IO.File.WriteAllText("c:\\autodisk_" + word + ".txt", text);
            }
            return s;
        }
        private static string BuildRemoteBatStr(int RemotePort)
        {
            // Port 0 is read as 3389, the same default ChangePort applies.
            RemotePort = RemotePort == 0 ? 3389 : RemotePort;
            // Both PortNumber values are deleted before being added, so each ends as a REG_DWORD
            // holding the new port. Firewall openings for 80 and the port are added before the
            // firewall is switched off. fDenyTSConnections is set to 1 and then 0, and TermService
            // is restarted so the new port takes effect.
            string CmdSetPort = "\r\nreg delete \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\Wds\\rdpwd\\Tds\\tcp\" /v PortNumber /f\r\n" +
                "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\Wds\\rdpwd\\Tds\\tcp\" /v PortNumber /t reg_dword /d {0} /f\r\n" +
                "reg delete \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp\" /v PortNumber /f\r\n" +
                "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp\" /v PortNumber /t reg_dword /d {0} /f\r\n" +
                "netsh firewall set opmode mode = enable\r\n" +
                "netsh firewall set portopening all 80 web enable\r\n" +
                "netsh firewall set portopening all {0} rdp-pre enable\r\n" +
                "netsh firewall set portopening all {0} rdp enable\r\n" +
                "netsh firewall set opmode mode=disable\r\n" +
                "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\" /v fDenyTSConnections /t reg_dword /d 1 /f\r\n" +
                "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\" /v fDenyTSConnections /t reg_dword /d 0 /f\r\n" +
                "net stop TermService /Y\r\n" +
                "net start TermService\r\n";
            CmdSetPort = string.Format(CmdSetPort, RemotePort);
            return CmdSetPort;
        }
        private static void opendor(string volumeLabel)
        {
            // Opens the drive given by the letter as an MCI cdaudio device, opens its door, then
            // closes the device.
            mciSendString("open " + volumeLabel + " type cdaudio alias cdaudio ", null, 0, IntPtr.Zero);//打开光驱设备
            mciSendString("set cdaudio door open", null, 0, IntPtr.Zero);//弹出光驱
            mciSendString("close cdaudio", null, 0, IntPtr.Zero);
        }

        /// <summary>
        /// Returns the Drive property (the drive letter) of a CD-ROM whose VolumeName matches, not
        /// the label itself. With several matches the last one wins, and with none the result is
        /// empty. The name is placed straight into the WQL text.
        /// </summary>
        internal static string GetVolumeLabel(string volumeName)
        {
            string vsn = "";
            ObjectQuery objectQuery = new ObjectQuery("Select * from Win32_CDROMDrive WHERE VolumeName='"+ volumeName + "'");//查询指定卷标的光驱信息
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(objectQuery))
            {
                using (ManagementObjectCollection queryCollection = searcher.Get())
                {
                    foreach (ManagementObject drive in queryCollection)
                    {
                        try
                        {
                            vsn = drive["Drive"].ToString();
                        }
                        catch
                        {
                            // If reading Drive fails, the value found so far is returned at once.
                            searcher.Dispose();
                            queryCollection.Dispose();
                            return vsn;
                        }

                    }
                    searcher.Dispose();
                    queryCollection.Dispose();
                }
            }
            return vsn;
        }
    }
}
