/*
 * Registers the designer-built service installers so the service is set up when the assembly is
 * installed.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace LanvoFen
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
