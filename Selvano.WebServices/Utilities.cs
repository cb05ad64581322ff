/*
 * Holds process-wide helpers for the web services host: it extends PATH with the installation's
 * folders, loads extension assemblies by reflection from the bin folder under the PATH entry
 * ending in \WebServices, and caches the loaded objects and the licensed feature set in static
 * fields filled lazily under locks. LoadDllObject depends on InitializeEnvironment having put that
 * entry on PATH, so environment setup must come first. It also pulls the first uploaded file out
 * of a multipart/form-data stream.
 */
using System;
using System.IO;
using Selvano.Utils;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Constant;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Globalization;
using System.Configuration;
using CSScriptLibrary;
using System.Diagnostics;
using Selvano.WebServices.BaseInterface.Model;
using Selvano.WebServices.BaseInterface.Objects;
using System.Linq;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Reflection;
using System.Text;
using System.Linq.Expressions;

namespace Selvano.WebServices
{
    public static class Utilities
    {
        /// <summary>
        /// Shared by the gauge load and the service host registration load, so those two never run
        /// at the same time.
        /// </summary>
        private static readonly Object LoadLock = new Object();

        /// <summary>
        /// Kept apart from LoadLock so license checks do not wait behind assembly loads.
        /// </summary>
        private static readonly Object LicenseLock = new Object();

        private static object gaugeInstance;
        private static volatile Type gaugeInstanceInterfaceType;
        /// <summary>
        /// The second null check inside the lock stops a thread that waited on the lock from
        /// loading the assembly again after another thread finished. Both checks read the
        /// interface type, which is assigned last.
        /// </summary>
        private static void LoadGaugeDLL()
        {
            if (gaugeInstanceInterfaceType == null)
            {
                lock (LoadLock)
                {
                    if (gaugeInstanceInterfaceType == null)
                    {
                        var types = new List<Type>();
                        // The name is appended to "<WebServices>\bin\", so it resolves to the Web
                        // Application Server folder next to WebServices. A missing assembly or
                        // interface type throws here, and the fields stay null so a later call
                        // tries again.
                        gaugeInstance = LoadDllObject<object>("..\\..\\Web Application Server\\gauge.dll", "Gauge.GaugeControl", /*throwOnFailure:*/true, new string[] { "Gauge.GaugeInterface" }, types);
                        // Assigned after gaugeInstance, so a reader that sees the type also sees
                        // the instance.
                        gaugeInstanceInterfaceType = types[0];
                    }
                }
            }
        }

        internal static object GaugeInstance
        {
            get
            {
                LoadGaugeDLL();
                return gaugeInstance;
            }
        }

        internal static Type GaugeInstanceInterfaceType
        {
            get 
            {
                LoadGaugeDLL();
                return gaugeInstanceInterfaceType;
            }
        }

        /// <summary>
        /// These three stay null until InitializeExtensionDlls assigns them; the PowerPoint and
        /// workflow ones also stay null when their optional load fails.
        /// </summary>
        internal static IPowerPointGenerator PowerPointGeneratorInstance { get; set; }

        internal static IWorkflowManager WorkflowManagerInstance { get; set; }

        internal static IWordReportManager WordReportManagerInstance { get; set; }

        internal static IServiceHostRegistration ServiceHostRegistrationInstance
        {
            get
            {
                if (serviceHostRegistrationInstance == null)
                {
                    lock (LoadLock)
                    {
                        if (serviceHostRegistrationInstance == null)
                        {
                            // An executable is loaded the same way as a DLL; failure throws and
                            // leaves the field null for a retry.
                            serviceHostRegistrationInstance = LoadDllObject<IServiceHostRegistration>("Selvano.WebServices.Server.exe", "Selvano.WebServices.Server.ServiceHostRegistration", true);
                        }
                    }
                }
                return serviceHostRegistrationInstance;
            }
        }

        /// <summary>
        /// Written only inside the LoadLock section above.
        /// </summary>
        private static IServiceHostRegistration serviceHostRegistrationInstance;

        /// <summary>
        /// The service hosts of this process that have opened and not yet closed; they share the core.
        /// </summary>
        internal static int OpenServiceHosts;

        /// <summary>
        /// PowerPoint and workflow are optional and only logged on failure, while the Word report
        /// manager is required and its failure throws, leaving the later assignments undone.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static void InitializeExtensionDlls()
        {
            Utilities.PowerPointGeneratorInstance = LoadDllObject<IPowerPointGenerator>("Selvano.Reporting.PowerPoint.dll", "Selvano.Reporting.PowerPoint.PowerPointGenerator", throwOnFailure: false);
            Utilities.WordReportManagerInstance = LoadDllObject<IWordReportManager>("Selvano.Reporting.Word.Generation.dll", "Selvano.Reporting.Word.Generation.Report.Manager", throwOnFailure: true);

            Utilities.WorkflowManagerInstance = LoadDllObject<IWorkflowManager>("Selvano.WebServices.Workflow.dll", "Selvano.WebServices.Workflow.Manager", throwOnFailure: false);
            // A workflow manager that refuses to initialize against the core is dropped, so
            // callers only need a null check.
            if (WorkflowManagerInstance != null && !WorkflowManagerInstance.Initialize(WebServiceCore.Instance))
            {
                WorkflowManagerInstance = null;
            }
        }

        internal static Dictionary<FeatureLicense, FeatureLicense> LicensedFeatures
        {
            get
            {
                if (licensedFeatures == null)
                {
                    lock (LicenseLock)
                    {
                        if (licensedFeatures == null)
                        {
                            // Every value of the enum is offered, and CheckLicenses picks out
                            // those that are licensed.
                            var featureBits = Enum.GetValues(typeof(FeatureLicense)).Cast<FeatureLicense>();
                            // Each licensed value maps to itself, so the dictionary serves as a
                            // set for lookups.
                            licensedFeatures = WasCoreInterface.CheckLicenses(featureBits).ToDictionary(bitIndex => bitIndex, bitIndex => bitIndex);
                        }
                    }
                }
                return licensedFeatures;
            }
        }
        private static Dictionary<FeatureLicense, FeatureLicense> licensedFeatures;

        /// <summary>
        /// Reads the stream byte by byte and returns the first part whose headers carry a filename,
        /// or null if no part does. Parts without a filename are scanned past but not stored.
        /// </summary>
        public static BinaryData ParseFileFromHttpMultipartStream(System.IO.Stream stream)
        {
            // Fallback decoding for header lines that are not valid UTF-8.
            var latin1 = System.Text.Encoding.GetEncoding("ISO-8859-1");
            // Reused both as the line buffer for readline and, after the headers, as the buffer
            // for file content.
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            // One byte of lookahead shared by all the lambdas: each step leaves in b the first
            // byte it has not consumed.
            int b = 0;
            string filename = null;
            string mimetype = null;

            Action error = () =>
            {
                throw SelvanoException.Make("Invalid multipart/form-data request");
            };

            // Starts from the byte already in b and stops at CR, LF or end of stream, leaving the
            // terminator in b and out of the result.
            Func<byte[]> readline = () =>
            {
                ms.SetLength(0);
                ms.Seek(0, System.IO.SeekOrigin.Begin);

                while (b != -1 && b != 13 && b != 10)
                {
                    ms.WriteByte((byte)b);
                    b = stream.ReadByte();
                }

                byte[] line = new byte[ms.Length];
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                ms.Read(line, 0, (int)ms.Length);

                return line;
            };

            // UTF-8 is tried strictly first; only when Latin-1 also throws does the request fail.
            Func<byte[], string> convert = data =>
            {
                string body = null;
                var decoders = new System.Text.Decoder[] { System.Text.Encoding.UTF8.GetDecoder(), latin1.GetDecoder() };
                foreach (var decoder in decoders)
                {
                    decoder.Fallback = new System.Text.DecoderExceptionFallback();
                    try
                    {
                        char[] chars = new char[decoder.GetCharCount(data, 0, data.Length, true)];
                        decoder.GetChars(data, 0, data.Length, chars, 0);
                        body = new string(chars);
                        break;
                    }
                    catch (System.Text.DecoderFallbackException)
                    {
                        if (object.ReferenceEquals(decoder, decoders[1]))
                        {
                            error();
                        }
                    }
                }
                return body;
            };

            // Accepts CRLF, a lone LF or a lone CR as a line ending.
            Action skipendline = () =>
            {
                if (b == 13) b = stream.ReadByte();
                if (b == 10) b = stream.ReadByte();
            };

            // Stops at the first empty line, which ends the part's headers, then moves past that
            // line's ending so b holds the first content byte.
            Func<bool> validheaders = () =>
            {
                string line;
                while ((line = convert(readline())).Length > 0)
                {
                    string lowerline = line.ToLower();
                    int filenameindex;
                    if (lowerline.StartsWith("content-disposition: "))
                    {
                        if ((filenameindex = lowerline.IndexOf("; filename=\"")) != -1)
                        {
                            // Twelve is the length of '; filename="' and the extra one drops the
                            // closing quote; for 'Content-Disposition: form-data; name="f";
                            // filename="C:\d\a.txt"' this gives C:\d\a.txt and then a.txt.
                            filename = line.Substring(filenameindex + 12, line.Length - filenameindex - 13);
                            // Remove the path.
                            if ((filenameindex = filename.LastIndexOfAny(new char[] { '/', '\\' })) != -1)
                                filename = filename.Substring(filenameindex + 1);
                        }
                    }
                    else if (lowerline.StartsWith("content-type: "))
                    {
                        // Fourteen is the length of "content-type: "; parameters such as ";
                        // charset=..." are then cut off.
                        mimetype = line.Substring(14);

                        if ((filenameindex = mimetype.IndexOf(';')) != -1)
                            mimetype = mimetype.Substring(0, filenameindex);
                    }

                    skipendline();
                }

                skipendline();

                // Skip the content if it isn't a file.
                return filename != null;
            };

            // The first line of the body is taken as the boundary, including its leading dashes.
            b = stream.ReadByte();
            byte[] boundary = readline();
            if (b == -1) error();

            // Each pass handles one part and starts with b on the line ending after a boundary.
            while (b != -1 && b != (int)'-') // "--" after a boundary closes the last part
            {
                int matched = 0;
                filename = null;
                mimetype = null;

                skipendline();

                bool copy = validheaders();
                if (copy)
                {
                    ms.SetLength(0);
                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                }

                // Every byte up to and including the next boundary is copied, so the stored data
                // ends with the line break and the boundary.
                while (b != -1 && matched < boundary.Length)
                {
                    if (boundary[matched] == b)
                    {
                        matched++;
                    }
                    else
                    {
                        matched = 0;
                    }

                    if (copy)
                    {
                        ms.WriteByte((byte)b);
                    }

                    b = stream.ReadByte();
                }

                if (matched != boundary.Length)
                {
                    // Premature EOF before finding final boundary.
                    error();
                }

                if (copy)
                {
                    // For content "abc" followed by CRLF and the 5-byte boundary "--XYZ", ms holds
                    // 10 bytes and 10 - 5 - 2 = 3 bytes are kept.
                    byte[] filedata = new byte[ms.Length - boundary.Length - 2];

                    if (filedata.Length > 0)
                    {
                        ms.Seek(0, SeekOrigin.Begin);
                        ms.Read(filedata, 0, filedata.Length);
                    }
                    return new BinaryData(filedata, filename,
                        mimetype != null ? mimetype : "application/binary-data");
                }
            }
            // Reached when the final boundary comes before any part with a filename.
            return null;
        }

        /// <summary>
        /// A non-empty SELVANOInstallationDirectory setting wins. Otherwise the path is built from
        /// the calling assembly's location, not this one's.
        /// </summary>
        public static string InstallationPath()
        {
            string selvanoInstallationDirectory = ConfigurationManager.AppSettings["SELVANOInstallationDirectory"];

            if ((selvanoInstallationDirectory != null) && (selvanoInstallationDirectory.Length > 0))
            {
                return selvanoInstallationDirectory;
            }

            string path = Path.GetDirectoryName(System.Reflection.Assembly.GetCallingAssembly().GetName().CodeBase);
            // Remove URI scheme and the '\\bin' dir
            path = path.Replace("file:\\", string.Empty) + "\\..\\..";

            return path;
        }

        /// <summary>
        /// The environment variable marks the whole process, so only the first call does any work.
        /// </summary>
        public static void InitializeEnvironment(bool throwOnFailure)
        {
            if (Environment.GetEnvironmentVariable("SELVANO_ENVIRONMENT_SET") == "true")
            {
                // Already initilized
                return;
            }

            string installationPath = InstallationPath();

            string originalPath = Environment.GetEnvironmentVariable("PATH") ?? String.Empty;
            string wasCorePath = installationPath + @"\Web Application Server";
            string utilitiesPath = installationPath + @"\Utilities";
            string webServicesPath = installationPath + @"\WebServices";
            // The new folders go after the existing entries; LoadDllObject later looks for the one
            // ending in \WebServices.
            Environment.SetEnvironmentVariable("PATH", String.Join(";", new String[] { originalPath, wasCorePath, utilitiesPath, webServicesPath }));
            Environment.SetEnvironmentVariable("SELVANO_ENVIRONMENT_SET", "true");

            try
            {
                // Loading the native log writer is what first pulls in the core from the folders
                // just added to PATH.
                WasCoreInterface.RegisterNativeLogWriter();
                Log.WriteLogEntry("Utils", string.Format(CultureInfo.InvariantCulture, "WAS Core loaded in {0}", wasCorePath), ErrorCode.OK);
            }
            catch (Exception e)
            {
                Log.UnregisterLogWriter();
                // On failure, PATH is restored, but SELVANO_ENVIRONMENT_SET stays "true", so
                // later calls do not retry.
                Environment.SetEnvironmentVariable("PATH", originalPath);
                var message = string.Format(CultureInfo.InvariantCulture, "Failed WAS Core loading in {0}: {1}", wasCorePath, e.Message);

                if (throwOnFailure)
                {
                    throw SelvanoException.Make(message);
                }
                else
                {
                    Trace.Write(message);
                }
            }
        }

        /// <summary>
        /// Loads the type without collecting any extra types.
        /// </summary>
        public static T LoadDllObject<T>(string dllName, string typeName, bool throwOnFailure) where T : class
        {
            return LoadDllObject<T>(dllName, typeName, throwOnFailure, null, null);
        }

        /// <summary>
        /// Creates an instance of typeName through its parameterless constructor, from the named
        /// assembly in the bin folder under the \WebServices entry on PATH. Any failure is logged
        /// and either rethrown as a critical exception or turned into a null result, depending on
        /// throwOnFailure.
        /// </summary>
        public static T LoadDllObject<T>(string dllName, string typeName, bool throwOnFailure, string[] extraTypes, List<Type> extraTypeList) where T : class
        {
            // Only labels the log messages.
            string log = throwOnFailure ? "critical" : "extension";
            try
            {
                string path = Environment.GetEnvironmentVariable("PATH");

                if (path == null)
                {
                    throw SelvanoException.Make("$PATH is not set");
                }

                string[] pathComponents = path.Split(';');
                string dllPath = null;

                // When several entries end in \WebServices, the last one wins.
                foreach (string webServicesPath in pathComponents.Where(pathComponent => pathComponent.EndsWith("\\WebServices")))
                {
                   dllPath = webServicesPath + "\\bin\\" + dllName;
                }
                

                if (dllPath == null)
                {
                    throw SelvanoException.Make("No WebServices in $PATH");
                }

                Assembly dll = Assembly.LoadFrom(dllPath);
                
                // A missing type or constructor throws and ends up in the catch below, whereas an
                // object that is not a T becomes null, which is only logged.
                var dllObject = dll.GetType(typeName).GetConstructor(Type.EmptyTypes).Invoke(null) as T;

                if (dllObject == null)
                {
                    Log.WriteLogEntry("Utilities.LoadDllObject", string.Format("Could not load {0} {1}.", log, dllName), ErrorCode.Fail);
                }
                else
                {
                    Log.WriteLogEntry("Utilities.LoadDllObject", string.Format("{0} {1} was loaded successfully.", log, dllName), ErrorCode.OK);
                }
                // extraTypeList must be non-null whenever extraTypes is given; AddRange runs the
                // lookup at once, so a missing extra type is handled by the catch below.
                if (extraTypes != null)
                {
                    extraTypeList.AddRange(extraTypes.Select(extraTypeName =>
                        {
                            Type extraType = dll.GetType(extraTypeName);
                            if (extraType == null)
                            {
                                throw SelvanoException.Make(ExceptionSeverity.Critical, "Could not load extra type " + extraTypeName);
                            }
                            return extraType;
                        }));
                }
                return dllObject;
            }
            catch (Exception e)
            {
                // Loader errors of any kind end up here, including those raised above for a
                // missing PATH or WebServices entry.
                var message = string.Format("Could not load {0} {1}: {2}", log, dllName, e.Message);
                Log.WriteLogEntry("Utilities.LoadDllObject", string.Format("{0}", message), ErrorCode.Fail);

                if (throwOnFailure)
                {
                    throw SelvanoException.Make(ExceptionSeverity.Critical, message);
                }
            }
            // Only reached after a failure that did not throw.
            return null;
        }
    }
}
