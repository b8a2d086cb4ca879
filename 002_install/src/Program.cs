/*
 * Installs and starts three Windows services by feeding a batch script to a hidden cmd.exe and
 * echoing its output. Main makes a random password, fills the script's placeholders and hands it
 * to RunCmd. The script also creates a local account for the third service and grants it folder
 * and logon rights. RunCmd writes every script line to the shell's stdin first, then reads stdout
 * until the shell exits, dropping echoed prompt lines.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace install
{
    class Program
    {
        public static void RunCmd(string cmd, string[] args)
        {
            // At most 100 pieces are produced, so any text past the 99th line break stays together
            // in the last piece.
            string[] cmdLines = cmd.Split(new string[] { "\r\n" }, 100, StringSplitOptions.None);
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // Stderr is drained in the background and dropped, so a command that writes a lot of
            // errors cannot block the shell while stdout is read.
            process.BeginErrorReadLine();
            // All input is written before any output is read; the script's final exit line is what
            // ends cmd.exe, so the read loop below can reach end of stream.
            foreach (string cmdLine in cmdLines)
            {
                process.StandardInput.WriteLine(cmdLine);
            }
            process.StandardInput.AutoFlush = true;
            while (!process.StandardOutput.EndOfStream)
            {
                try
                {
                    string line = process.StandardOutput.ReadLine();
                    /*--去除以盘符开头的提示符行 */
                    string _line = string.Empty;
                    string[] nlines = line.Split(new string[] { "\r\n" }, 100, StringSplitOptions.None);
                    for (int j = 0; j < nlines.Length; j++)
                    {
                        // Drops lines whose second and third characters are ":\", such as the
                        // echoed prompt "C:\Windows\system32>net start FastOSAPIService".
                        if (nlines[j].Substring(1, 2) != ":\\")
                        {
                            _line += nlines[j];
                        }
                    }
                    Console.WriteLine(_line);
                }
                catch (Exception)
                {
                    // Lines shorter than three characters, blank ones included, make Substring
                    // throw and end up here, so they print as empty lines.
                    Console.WriteLine();
                }
            }
            process.WaitForExit();
            process.Close();
            process.Dispose();
        }
        static void Main(string[] args)
        {
            Console.WriteLine("正在开始安装，请稍候...");

            string vncuser = "FastOSAPI_VNC";
            byte[] pwdBytes = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(pwdBytes);
            }
            // 16 random bytes become 16 pairs of uppercase hex characters joined by "-": digits,
            // letters and a symbol, as the password complexity policy asks, with no spaces or shell
            // metacharacters, so the password can go unquoted into net user and instsrv.
            string vncpwd = BitConverter.ToString(pwdBytes);
            // Placeholders: {0} is the account name, {1} the password and {2} the installer's own
            // folder. The string contains no literal braces, which string.Format would otherwise
            // need doubled.
            string cmd = @"
echo ""开始安装服务端服务...""
""{2}instsrv.exe"" FastOSAPIService ""{2}..\FastOSAPIService.exe""
sc config FastOSAPIService start=auto displayname=""FastOSAPI Service""
sc description FastOSAPIService ""FastOSAPI服务端服务程序，如果停止将导致FastOSAPI一系列问题。""
echo ""正在启动服务端服务...""
net start FastOSAPIService

echo ""开始安装资源计量服务...""
""{2}instsrv.exe"" FastOSAPIRMService ""{2}..\FastOSAPIRMService.exe""
sc config FastOSAPIRMService start=auto displayname=""FastOSAPI Resource Meter Service""
sc description FastOSAPIRMService ""FastOSAPI资源计量服务程序，如果停止将导致FastOSAPI一系列问题。""
echo ""正在启动资源计量服务...""
net start FastOSAPIRMService

echo ""开始安装VNC服务...""
net user {0} {1} /add /comment:""FastOSAPI服务端VNC后台服务帐户，删除将导致VNC服务无法正常使用。"" /y
icacls ""{2}..\freerdp""  /t /c /grant ""{0}:(OI)(CI)f""
""{2}ntrights.exe"" -u  {0} +r SeServiceLogonRight
""{2}instsrv.exe"" FastOSAPIVNC ""{2}..\freerdp\bin\wsgate.exe"" -a .\{0} -p {1}
sc config FastOSAPIVNC start=auto displayname=""FastOSAPI VNC Service""
sc description FastOSAPIVNC ""FastOSAPI采用FreeRDP做为VNC服务，如果停止将导致VNC功能无法使用。""
echo ""正在启动VNC服务...""
net start FastOSAPIVNC
exit
";
            cmd = string.Format(cmd, vncuser, vncpwd, AppDomain.CurrentDomain.BaseDirectory + "\\");
            RunCmd(cmd, args);
            Console.WriteLine("安装完成！");
            Console.WriteLine("敲击任意键退出。");
            // Keeps the console open until a line is entered.
            Console.ReadLine();
        }
    }
}
