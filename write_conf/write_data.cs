/*
 * Runs as a setup installer. It reads install parameters, can check that the given host resolves
 * and that its login page answers, then writes an INI config file under the common application
 * data folder. Install drives the flow: it fills fields from Context.Parameters, calls
 * check_network and check_cloud when their flags are "1", and finishes with _WriteConfig. A failed
 * check goes through exit_install, which removes the config folder and throws to abort setup.
 * Uninstall and Rollback remove the same folder.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

using System.Net;


namespace write_conf
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil, or a setup custom action, find
    /// and run this class.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class write_data : Installer
    {
        public static string ip;
        public static string port;
        public static string targetDir;

        

        /// <summary>
        /// These hold Context.Parameters values set by Install, and are null when a parameter is
        /// not passed.
        /// </summary>
        string location_key = "";
        string wtc_host;
        string host_or_ip;
        string perform_check_local;
        string perform_check_wide;

        TextWriter tw;

        /// <summary>
        /// Only check_network sets this, so it stays null when the local check is skipped; the
        /// config lines built from it then end after "ip = ".
        /// </summary>
        string wtc_network_ip;

        string wtc_content;

        private IContainer components;

        /// <summary>
        /// The targetdir parameter is appended with no separator, so it must start with a
        /// backslash: "\App" gives a path like C:\ProgramData\App.
        /// </summary>
        private string _TargetDir { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Context.Parameters["targetdir"]; } }
        public string _ConfigFile { get { return _TargetDir + "\\config.ini"; } }

        public write_data()
        {
            InitializeComponent();
        }


        public bool check_network(string host)
        {
            bool ret = false;

            try
            {

                wtc_network_ip = IPAddress.Parse(host).ToString();
                ret = true;
            }
            catch (Exception)
            {
                wtc_host = host;
            }
            
            // A null or empty host fails Parse but skips DNS, and that is the only path that
            // returns false.
            if((!string.IsNullOrEmpty(wtc_host)))
            {
                try
                {
                    IPAddress[] resolvedIp = Dns.GetHostAddresses(wtc_host);
                    wtc_network_ip = resolvedIp[0].ToString();

                    if (resolvedIp[0] != null)
                    {
                        ret = true;
                    }
                }
                catch(Exception e)
                {
                    // exit_install always throws, so DNS errors and an empty result list (the
                    // index throws) end the install instead of returning false.
                    exit_install( e.Message);
                }
            }

            return ret;

        }


        /// <summary>
        /// This uses wtc_network_ip, which only check_network fills. When the local check is off,
        /// the wtc_ip parameter is used as given.
        /// </summary>
        public bool check_cloud()
        {
            bool ret = false;

            try
            {
                // These ServicePointManager settings apply to every request the process makes.
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                WebRequest request = WebRequest.Create("http://"+(wtc_network_ip ?? host_or_ip)+"/login.php");
                request.Method = "HEAD";

                request.Credentials = CredentialCache.DefaultCredentials;

                // GetResponse throws WebException on 4xx and 5xx statuses, so reaching the next
                // line means the server answered successfully.
                WebResponse response = request.GetResponse();

                var reader = new StreamReader(response.GetResponseStream());
                // A HEAD reply has no body, so this reads an empty string, which is non-null, and
                // any successful response counts as success.
                wtc_content = reader.ReadToEnd();

                if (wtc_content != null)
                {
                    ret = true;
                }

                reader.Close();
                response.Close();
            }
            catch (Exception e)
            {
                exit_install(e.Message);
            }

            return ret;
        }


        /// <summary>
        /// Cleanup errors are swallowed so that the thrown message is the caller's. Throwing from
        /// Install makes the installer framework fail and roll back.
        /// </summary>
        public void exit_install(string msg)
        {
            try
            {
                _RemoveConfig();
            }
            catch(Exception) { }
            

            string support_contact = "\n\nContact CalriVo Cloud Support for assistance at: http://support.filtercloud.example";
            throw new ArgumentException(msg + support_contact);
        }

        /// <summary>
        /// Saves the key to user settings, then writes config.ini. The echo_dns and policy_engine
        /// sections both get the resolved address.
        /// </summary>
        private void _WriteConfig()
        {
            Directory.CreateDirectory(_TargetDir);

            Properties.Settings.Default.location_key = location_key;
            Properties.Settings.Default.Save();

            string config = "[DEFAULT]" + Environment.NewLine + "; " +
            "Your current ip and location key retrieved from the calrivo-cloud ui" + Environment.NewLine + "ip = 0.0.0.0" +
            Environment.NewLine + "key = " + location_key + Environment.NewLine + "[echo_dns]" + Environment.NewLine + "; " +
            "Here the ip address and port to the echo dns service should be entered" + Environment.NewLine + "ip = " + wtc_network_ip +
            Environment.NewLine + "port = 53" + Environment.NewLine + "timeout = 10.0 " + Environment.NewLine + Environment.NewLine + 
            "[policy_engine]" + Environment.NewLine + "; Here the ip address and port to the calrivo machine has to be entered." +
            Environment.NewLine + "ip = " + wtc_network_ip + Environment.NewLine + "port = 8080" + Environment.NewLine + Environment.NewLine + "[logging]" +
            Environment.NewLine + "; This is incrementally. A higher number will also log all" +
            Environment.NewLine + "; messages of the lower on." + Environment.NewLine + "; defaults in code to 0 which means no logging at all." +
            Environment.NewLine + ";  1 : log errors" +Environment.NewLine + ";  2 : log warning" + Environment.NewLine+";  3 : log informations" +
            Environment.NewLine + ";  4 : log debug messages" + Environment.NewLine + "level = 2";



            // StreamWriter replaces any existing config.ini.
            tw = new StreamWriter(_ConfigFile);
            tw.WriteLine(config);
            tw.Close();

            var fSecurity = new FileSecurity();
            // WorldSid is the Everyone group. The rule grants read and execute on the target
            // directory, and is applied only on Win32NT platforms.
            var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            fSecurity.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                File.SetAccessControl(_TargetDir, fSecurity);
        }

        /// <summary>
        /// Deletes the file and then the whole directory recursively, so anything else in the
        /// target folder goes too. The existence checks make a repeat call do nothing.
        /// </summary>
        private void _RemoveConfig()
        {
            if (File.Exists(_ConfigFile))
                File.Delete(_ConfigFile);

            if (Directory.Exists(_TargetDir))
                Directory.Delete(_TargetDir, true);
        }

        /// <summary>
        /// The local check runs before the wide check so that check_cloud can use the address it
        /// resolved. A flag counts only when it is exactly "1".
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            location_key = Context.Parameters["location"];
            host_or_ip = Context.Parameters["wtc_ip"];
            perform_check_local = Context.Parameters["perform_check_local"];
            perform_check_wide = Context.Parameters["perform_check_wide"];

            if ("1" == perform_check_local)
            {
                if (!check_network(host_or_ip))
                {
                    exit_install("Could not resolve local network: " + host_or_ip);
                }
            }

            if ("1" == perform_check_wide)
            {
                if (!check_cloud())
                {
                    exit_install("Could not contact filtercloud.example. Check your internet connectivity and network");
                }
            }
            

            _WriteConfig();
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            // Runs after base.Uninstall, so the folder is removed even though Install recorded
            // nothing in the saved state.
            _RemoveConfig();
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            _RemoveConfig();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes only on an explicit Dispose, not during finalization.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
