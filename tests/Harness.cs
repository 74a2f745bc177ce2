// Helpers of the tests: the installed copy of the build (its own AppDomain, configured like the
// manager), HL7 messages, an MLLP client, the example run as the orchestration host, the stand-ins'
// store, and answering the dialogs that the forms open.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelnoriaTests
{
    /// <summary>
    /// Tests are not run in parallel, because they share this port, the store file and the files of
    /// the config folder.
    /// </summary>
    public static class Harness
    {
        public const int Port = 2575;
        public const string User = "relais", Password = "secret";
        /// <summary>The orchestration host is another machine: its own event log.</summary>
        public static readonly string OrchestrationEventLog = Path.Combine(Path.GetTempPath(), "telnoria-tests", "eventlog-orchestration");

        /// <summary>
        /// The base directory always gets one trailing slash, so callers can append names such as
        /// "ConfirmationViewer/". In an installation AppDomain, the base directory is the copy.
        /// </summary>
        public static string Bin
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/"; }
        }

        /// <summary>
        /// Substring(6) drops the first six digits of the tick count. Two calls within the same
        /// tick give the same name.
        /// </summary>
        public static string Unique(string prefix)
        {
            return prefix + DateTime.Now.Ticks.ToString().Substring(6);
        }

        /// <summary>
        /// Segments end in '\r'. The control id is MSH-10, the trigger is in MSH-9 and EVN-1, and
        /// preadmit is PV1-5.
        /// </summary>
        public static string Adt(string trigger, string controlId, string preadmit, string nam = "TREM65531218", string patient = "Tremblay^Marie", string version = "2.3.1")
        {
            return "MSH|^~\\&|HIS|HOPITAL|TELNORIA|RELAIS|20261214101500||ADT^" + trigger + "|" + controlId + "|P|" + version + "\r"
                 + "EVN|" + trigger + "|20261214101500-0500\r"
                 + "PID|1||12345^^^^MR^HOPITAL~" + nam + "^^^^JHN^RAMQ||" + patient + "||19650312|F|||||(514)555-1234\r"
                 + "PV1|1|I|||" + preadmit + "\r"
                 + "IN1|1|" + nam + "|RAMQ||||||||||20301231\r";
        }

        public static TcpClient Connect()
        {
            TcpClient client = new TcpClient("localhost", Port);
            // After 60 seconds without a byte, Read throws instead of hanging.
            client.ReceiveTimeout = 60000;
            return client;
        }

        public static void Write(TcpClient client, string message)
        {
            // This is an MLLP frame: 0x0B, the message, then 0x1C and a carriage return. Code page
            // 28591 (ISO-8859-1) writes each character below 256 as one byte.
            byte[] frame = Encoding.GetEncoding(28591).GetBytes("\x0b" + message + "\x1c\r");
            client.GetStream().Write(frame, 0, frame.Length);
        }

        public static string Read(TcpClient client)
        {
            MemoryStream reply = new MemoryStream();
            // The loop reads up to the 0x1C end byte and drops the 0x0B start byte. A stream that
            // ends first throws IOException.
            for (int b; (b = client.GetStream().ReadByte()) != 0x1c;)
            {
                if (b < 0)
                    throw new IOException("Connection closed without a reply");
                if (b != 0x0b)
                    reply.WriteByte((byte)b);
            }
            // The carriage return after 0x1C is consumed, so a later Read on the same connection
            // starts at the next frame.
            client.GetStream().ReadByte();
            return Encoding.GetEncoding(28591).GetString(reply.ToArray());
        }

        public static string Send(string message)
        {
            using (TcpClient client = Connect())
            {
                Write(client, message);
                return Read(client);
            }
        }

        public static bool PortOpen()
        {
            try
            {
                new TcpClient("localhost", Port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Runs the example (the orchestration host) on one message; its output lines.</summary>
        public static string[] Example(string message, string operation, string ip = "10.1.2.3", string password = Password)
        {
            string file = Path.Combine(Path.GetTempPath(), Unique("telnoria-") + ".hl7");
            File.WriteAllText(file, message);
            ProcessStartInfo start = new ProcessStartInfo("mono", "SHL7Example.exe " + file + " " + ip + " " + User + " " + password + " " + operation);
            start.WorkingDirectory = Bin;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + OrchestrationEventLog;
            using (Process example = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe can't
                // block the child process.
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                File.Delete(file);
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>The store file of the SQL Server and web service stand-ins, read back.</summary>
        public static DataTable Store(string table)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(Environment.GetEnvironmentVariable("TELNORIA_REPOSITORY") ?? Path.Combine(Bin, ".."), "stubs", "SqlServer", "App.config"));
            string file = config.SelectSingleNode("//add[@key='StoreFile']/@value").Value;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    DataSet store = new DataSet();
                    store.ReadXml(file);
                    // If the file holds no table of that name, the result is null.
                    return store.Tables[table];
                }
                catch (Exception) when (attempt < 20)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static DataRow Archived(string controlId)
        {
            DataTable archive = Store("Archive");
            // This returns the last row with this control id. It is null when there is no Archive
            // table or no such row.
            return archive == null ? null : archive.Select("MessageControlID = '" + controlId + "'").LastOrDefault();
        }

        /// <summary>
        /// Polls every 100 ms. Application.DoEvents lets the Ui timer of this thread tick and
        /// answer dialogs while the test waits.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting");
                Application.DoEvents();
                Thread.Sleep(100);
            }
        }

        public static T Field<T>(object owner, string name)
        {
            // The field is looked up on the owner's runtime type, public or not, and must exist
            // there.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public static void Invoke(object owner, string method)
        {
            // The handler receives the owner itself as sender, with EventArgs.Empty; only
            // non-public instance methods are found.
            owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, new object[] { owner, EventArgs.Empty });
        }
    }

    /// <summary>
    /// The build copied to a folder and installed there by the installer action, run in its own
    /// AppDomain as installutil would; then an AppDomain set up as SHServiceManager's (that folder,
    /// SHServiceManager.exe.config) for the tests of the installed programs. Created once.
    /// </summary>
    public class Installation : MarshalByRefObject
    {
        /// <summary>
        /// Set only by the Installer getter, on its first use.
        /// </summary>
        private static string s_dir;
        private static Installation s_installer, s_current;
        /// <summary>
        /// UnwritableIndex uses the second entry as the confirmation service URL, and Harness.User
        /// appears as the third.
        /// </summary>
        public static readonly string[] Answers = { "http://localhost/relais/HL7Message.asmx", "http://localhost:8088/HL7MessageConfirmation.asmx", Harness.User, "nipigon", null, "certpwd" };

        public Installation()
        {
            // Runs in each AppDomain that Create makes. Exceptions thrown in form event handlers
            // then reach the caller instead of the thread exception dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        }

        public static string Dir
        {
            get
            {
                // The Installer getter runs first, so s_dir is set and the copy installed before
                // it is returned.
                Installation installer = Installer;
                return s_dir;
            }
        }

        public static Installation Installer
        {
            get
            {
                if (s_installer == null)
                {
                    // TELNORIA_REPOSITORY is set before the install, and Harness.Store reads it in
                    // every domain of this process.
                    Environment.SetEnvironmentVariable("TELNORIA_REPOSITORY", Path.Combine(Harness.Bin, ".."));
                    s_dir = Path.Combine(Path.GetTempPath(), "telnoria-tests", Harness.Unique("install-")) + "/";
                    foreach (string file in Directory.GetFiles(Harness.Bin, "*", SearchOption.AllDirectories))
                    {
                        // Bin ends with '/', so removing it leaves the path relative to the build,
                        // kept the same under s_dir.
                        string target = s_dir + file.Substring(Harness.Bin.Length);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target);
                    }
                    s_installer = Create("Installer", new AppDomainSetup { ApplicationBase = s_dir });
                    // InstallerTests.Install runs inside the installer domain, so it works on the
                    // copy.
                    s_installer.Call<object>(typeof(InstallerTests), "Install");
                }
                return s_installer;
            }
        }

        public static Installation Current
        {
            get
            {
                if (s_current == null)
                    s_current = Create("SHServiceManager", new AppDomainSetup { ApplicationBase = Dir, ConfigurationFile = s_dir + "SHServiceManager.exe.config" });
                return s_current;
            }
        }

        private static Installation Create(string name, AppDomainSetup setup)
        {
            AppDomain domain = AppDomain.CreateDomain(name, null, setup);
            // The copy's TelnoriaTests.dll is loaded in the new domain, and the caller gets a
            // remoting proxy, so Call runs there.
            return (Installation)domain.CreateInstanceFromAndUnwrap(setup.ApplicationBase + "TelnoriaTests.dll", typeof(Installation).FullName);
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps the proxy alive for as long as the tests run.
            return null;
        }

        /// <summary>Runs a static method of the tests in this AppDomain.</summary>
        public T Call<T>(Type type, string method, params object[] args)
        {
            try
            {
                // The type is resolved again by name inside this domain, so the method of the
                // assembly loaded here runs. GetMethod finds only public methods.
                return (T)Type.GetType(type.FullName).GetMethod(method).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                // The inner exception's text, with its stack, becomes the message of a plain
                // Exception that crosses back to the caller.
                throw new Exception(e.InnerException.ToString());
            }
        }

        public static string Config(string file)
        {
            // Bin is the base of the domain this runs in, so in an installation domain this is the
            // copy's config folder.
            return Path.Combine(Harness.Bin, "config", file);
        }

        /// <summary>
        /// Runs a test body in a process of its own in the installation, configured as
        /// SHServiceManager (in another AppDomain, Mono's System.Web takes the configuration
        /// over after the first web service call).
        /// </summary>
        public static void Run(Type type, string method, params string[] args)
        {
            RunAs("SHServiceManager", null, type, method, args);
        }

        /// <summary>The same, configured as another program, with its own event log if one is given.</summary>
        public static void RunAs(string program, string eventLog, Type type, string method, params string[] args)
        {
            // The test process reads the chosen program's configuration through
            // TelnoriaTests.dll.config, which is overwritten on each call.
            File.Copy(Dir + program + ".exe.config", Dir + "TelnoriaTests.dll.config", true);
            // Main receives the type name, the method name and the arguments. Arguments are joined
            // with spaces, so each must hold none to arrive as one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "TelnoriaTests.dll " + type.Name + " " + method + " " + string.Join(" ", args));
            start.WorkingDirectory = Dir;
            start.UseShellExecute = false;
            if (eventLog != null)
                start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                StringBuilder error = new StringBuilder();
                process.ErrorDataReceived += (sender, line) => error.AppendLine(line.Data);
                process.BeginErrorReadLine();
                // After five minutes the process is killed. The exit code is then not 0, so the
                // assertion fails with the error text gathered so far.
                if (!process.WaitForExit(300000))
                    process.Kill();
                // The wait without a timeout also waits for the asynchronous standard error reads
                // to finish, so the error text is complete for the assertion.
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error.ToString());
            }
        }

        /// <summary>
        /// args[0] names a class of this namespace and args[1] one of its public static methods;
        /// the rest are passed as strings. Other failures, such as a wrong class name, are not
        /// caught here.
        /// </summary>
        public static int Main(string[] args)
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            try
            {
                Type.GetType(typeof(Installation).Namespace + "." + args[0]).GetMethod(args[1]).Invoke(null, args.Skip(2).ToArray());
                return 0;
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
                return 1;
            }
        }
    }

    /// <summary>Answers the dialogs that a form opens, in the order they come.</summary>
    public static class Ui
    {
        /// <summary>
        /// The queue is shared by every thread, while each thread has its own timer.
        /// </summary>
        private static readonly Queue<KeyValuePair<string, Action<Form>>> s_expected = new Queue<KeyValuePair<string, Action<Form>>>();
        /// <summary>
        /// A Windows Forms timer ticks on the thread that created it, and only while that thread
        /// pumps messages, for example in WaitFor.
        /// </summary>
        [ThreadStatic]
        private static System.Windows.Forms.Timer s_timer;
        /// <summary>
        /// Holds the text of every message box and the title of every exception dialog closed, in
        /// order.
        /// </summary>
        public static readonly List<string> Messages = new List<string>();

        public static void Expect(string formType, Action<Form> answer)
        {
            s_expected.Enqueue(new KeyValuePair<string, Action<Form>>(formType, answer));
            Watch();
        }

        /// <summary>Starts answering on this thread: message boxes are read and closed.</summary>
        public static void Watch()
        {
            if (s_timer == null)
            {
                s_timer = new System.Windows.Forms.Timer { Interval = 100 };
                s_timer.Tick += delegate { Answer(); };
                s_timer.Start();
            }
        }

        private static void Answer()
        {
            // The open forms are copied, because closing a form changes Application.OpenForms
            // during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Visible)
                    continue;
                // Only the head of the queue is compared, so answers go to forms in the order they
                // were expected; a form of another type waits.
                if (s_expected.Count > 0 && form.GetType().Name == s_expected.Peek().Key)
                {
                    // Run after the tick: Mono's timer doesn't tick again while its handler runs,
                    // and the answer may open a message box that the timer must close.
                    Action<Form> answer = s_expected.Dequeue().Value;
                    form.BeginInvoke((MethodInvoker)(() => answer(form)));
                }
                else if (form.GetType().Name == "MessageBoxForm" || form.GetType().Name == "ThreadExceptionDialog")
                {
                    // Every message box is read and closed, so none can hold a test.
                    Messages.Add(form.GetType().Name == "MessageBoxForm" ? MessageText(form) : form.Text);
                    form.Close();
                }
            }
        }

        public static string MessageText(Form box)
        {
            // Reads the msgbox_text field of the box through Harness.Field, which throws if the
            // form's type has no such field.
            return Harness.Field<string>(box, "msgbox_text");
        }
    }
}
