/*
 * Runs the write_data installer with Context.Parameters filled as the host fills them. It then
 * checks the config file, the saved location key, the HEAD request the wide check sends, and that
 * a failed check or Uninstall leaves no folder. Each instance gets its own folder name from a
 * fresh GUID, and Dispose deletes that folder recursively. The install helper keeps the host's
 * order: Install, then Commit, or Rollback on a throw. It returns the exception instead of
 * exiting.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Net;
using write_conf;
using Xunit;

// All write_conf tests stay in this class: those that use port 80 must not run in parallel.
public class WriteConfTests : IDisposable
{
    const string support = "Contact CalriVo Cloud Support";
    /// <summary>
    /// The folder property joins this to the common application data path by plain concatenation,
    /// so the leading backslash is the separator; "N" gives 32 hex digits with no hyphens.
    /// </summary>
    readonly string target_dir = "\\wt_test_" + Guid.NewGuid().ToString("N");

    // Fills Context.Parameters as the host does from /name=value arguments.
    write_data installer(string location, string wtc_ip, string check_local, string check_wide)
    {
        var installer = new write_data { Context = new InstallContext() };
        installer.Context.Parameters["targetdir"] = target_dir;
        installer.Context.Parameters["location"] = location;
        installer.Context.Parameters["wtc_ip"] = wtc_ip;
        installer.Context.Parameters["perform_check_local"] = check_local;
        installer.Context.Parameters["perform_check_wide"] = check_wide;
        return installer;
    }

    // Install then Commit, or Rollback when Install throws, as the host does.
    static Exception install(write_data installer)
    {
        var state = new Hashtable();
        try
        {
            installer.Install(state);
            installer.Commit(state);
            return null;
        }
        catch (Exception e)
        {
            // Rollback gets the same state Install filled, as the host passes it.
            installer.Rollback(state);
            return e;
        }
    }

    string folder { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + target_dir; } }

    public void Dispose()
    {
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }

    [Fact]
    public void Install_with_an_address_writes_the_config_and_saves_the_location_key()
    {
        string key = Guid.NewGuid().ToString("N");
        var data = installer(key, "127.0.0.1", "1", "0");

        Assert.Null(install(data));

        string config = File.ReadAllText(data._ConfigFile);
        Assert.Contains("key = " + key + Environment.NewLine, config);
        // Splitting on the whole line and subtracting one counts the matches: three pieces mean
        // the address line appears exactly twice.
        Assert.Equal(2, config.Split(new[] { "ip = 127.0.0.1" + Environment.NewLine }, StringSplitOptions.None).Length - 1);
        // Reload rereads the saved settings, so the key compared is the one Install persisted, not
        // a cached value.
        write_conf.Properties.Settings.Default.Reload();
        Assert.Equal(key, write_conf.Properties.Settings.Default.location_key);
    }

    [Fact]
    public void Install_resolves_a_host_name()
    {
        var data = installer("KEY", "localhost", "1", null);

        Assert.Null(install(data));

        // The host name must be written as its resolved address, directly followed by the port
        // line.
        Assert.Contains("ip = 127.0.0.1" + Environment.NewLine + "port = 8080", File.ReadAllText(data._ConfigFile));
    }

    [Theory]
    [InlineData("1")]
    [InlineData("0")]
    public async System.Threading.Tasks.Task Wide_check_sends_HEAD_to_login_php(string check_local)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:80/");
        listener.Start();
        string request = null;
        // GetContext blocks on a background thread until the installer's single request arrives,
        // then answers with an empty response.
        var answer = System.Threading.Tasks.Task.Run(() =>
        {
            var context = listener.GetContext();
            request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
            context.Response.Close();
        });
        var data = installer("KEY", "127.0.0.1", check_local, "1");

        try
        {
            Assert.Null(install(data));
        }
        finally
        {
            // Closing in finally frees port 80 for the other tests even when the assertion above
            // fails.
            listener.Close();
        }

        // Awaiting rethrows any error from the handler thread and makes sure request is set before
        // it is compared.
        await answer;
        Assert.Equal("HEAD /login.php", request);
        Assert.True(File.Exists(data._ConfigFile));
    }

    // With nothing listening on port 80, the wide check fails after a passing local check.
    [Theory]
    [InlineData("", null)]
    [InlineData("nohost.invalid", null)]
    [InlineData("127.0.0.1", "1")]
    public void A_failed_check_throws_with_the_support_address_and_rolls_back(string wtc_ip, string check_wide)
    {
        // The rows cover an empty address, a name that does not resolve, and a reachable address
        // with the wide check on but no listener.
        Exception error = install(installer("KEY", wtc_ip, "1", check_wide));

        Assert.IsType<ArgumentException>(error);
        Assert.Contains(support, error.Message);
        // Rollback after the throw must leave no folder behind.
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void Uninstall_removes_the_folder()
    {
        Assert.Null(install(installer("KEY", "127.0.0.1", "1", null)));

        // A fresh installer still carries the same targetdir, which is all Uninstall needs here to
        // find the folder.
        installer(null, null, null, null).Uninstall(null);

        Assert.False(Directory.Exists(folder));
    }
}
