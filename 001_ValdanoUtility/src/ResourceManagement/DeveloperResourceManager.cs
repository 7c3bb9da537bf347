using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;

namespace Valdano.Utility.ResourceManagement
{
    /// <summary>
    /// ResourceManager that looks up keys first in an editable developer text file of "key = value"
    /// lines and falls back to the embedded resources.
    /// </summary>
    public class DeveloperResourceManager : ResourceManager
    {
        private static readonly string equals = "=";
        private static readonly string commentLine = ";";
        private static readonly string _updateSentinelValue = "update";

        /// <summary>
        /// Null means no file, or the last read failed; lookups then go to the base resources.
        /// </summary>
        private Hashtable _developerStrings;        // temporary storage for the developer's strings
        private bool _useDevStrings;                // whether to use the developer's strings or not
        private string _devStringFile;              // the name of the file called to read the strings

        #region Constructors
        /// <summary>
        /// Constructors are private, so instances come only from GetResourceManager, and only when
        /// the file exists at that moment.
        /// </summary>
        private DeveloperResourceManager(string devStringFile, Type resourceSource)
            : base(resourceSource)
        {
            InitializeDeveloperResourceManager(devStringFile);
        }

        private DeveloperResourceManager(string devStringFile, string baseName, 
            Assembly assembly)
            : base(baseName, assembly)
        {
            InitializeDeveloperResourceManager(devStringFile);
        }

        private DeveloperResourceManager(string devStringFile, string baseName, 
            Assembly assembly, Type resourceSource)
            : base (baseName, assembly, resourceSource)
        {
            InitializeDeveloperResourceManager(devStringFile);
        }

        /// <summary>
        /// Setting this to false skips every file check and uses only the base resources.
        /// </summary>
        public bool UseDevStrings
        {
            get { return _useDevStrings; }
            set { _useDevStrings = value;  }
        }

        private void InitializeDeveloperResourceManager(string devStringFile)
        {
            //now set these booleans to their appropriate values
            _devStringFile = devStringFile;
            _useDevStrings = true;
            // Loads the table at construction, because it is still null at this point.
            UpdateStrings();
        }

        #endregion

        #region Utility_Methods

        private bool DevStringFileExists()
        {
            return File.Exists(_devStringFile);
        }

        private bool DevStringTempFileExists(string tempExtension)
        {
            return File.Exists(_devStringFile + tempExtension);
        }

        #endregion

        #region Overrided_Methods

        /// <summary>
        /// Adding the logic to not only get the resource from the Resource Manager, but to check
        /// for any developer supplied values from the Developer String file.  If so, use those!
        /// </summary>
        /// <param name="name">The resource string key to retrieve (defaults to CultureInfo.CurrentUICulture)</param>
        /// <returns>Resource value string</returns>
        public override string GetString(string name)
        {
            //Let's make sure everything is up-to-date
            if (_useDevStrings)
            {
                // Every lookup checks the file again, but reloads only when the header asks for it
                // or no table is held.
                UpdateStrings();

                // First check to see that the strings has a value for a requested key, 
                // if not simply return the value from the base function!
                if (_developerStrings != null && _developerStrings.ContainsKey(name))
                {
                    // With duplicate keys in the file, the first occurrence wins.
                    return _developerStrings[name].ToString();
                }
            }
            return base.GetString(name);
        }
        /// <summary>
        /// Adding the logic to not only get the resource from the Resource Manager, but to check
        /// for any developer supplied values from the Developer String file.  If so, use those!
        /// </summary>
        /// <param name="name">The resource string key to retrieve</param>
        /// <param name="culture">The specific culture info to use</param>
        /// <returns>Resource value string</returns>
        public override string GetString(string name, CultureInfo culture)
        {
            if (_useDevStrings)
            {
                //Let's make sure everything is up-to-date
                UpdateStrings();

                // First check to see that the strings has a value for a requested key, 
                // if not simply return the value from the base function!
                if (_developerStrings != null && _developerStrings.ContainsKey(name))
                {
                    return _developerStrings[name].ToString();
                }
            }
            return base.GetString(name, culture);
        }

        #endregion

        #region File_Methods

        private void UpdateStrings()
        {
            // Deleting the file drops the table, so later lookups fall back to the base resources.
            if (!DevStringFileExists())
            {
                //Toss out the previous information
                _developerStrings = null;
                return;
            }
           
            string tmpExtension = ".tmp";
           
            try
            {
                using (StreamReader sr = new StreamReader(_devStringFile))
                {
                   // The first line is a header. The sentinel is the lowercased, trimmed text
                   // after its first ';'. "; Update " gives "update". With no ';', IndexOf returns
                   // -1, -1 + 1 = 0, and the whole line is tested.
                   string currentLine = sr.ReadLine();

                    //This code now only loads the strings from file _if_ this file has the sentinel value set to "update" 
                    if ((currentLine != null && currentLine.Substring(currentLine.IndexOf(commentLine) + commentLine.Length).ToLower().Trim().Equals(_updateSentinelValue)) ||
                        _developerStrings == null)
                    {
                        _developerStrings = new Hashtable();
                        using (var writer = new StreamWriter(_devStringFile + tmpExtension))
                        {
                            // Writes a bare ";" as the new header. After the swap, later calls
                            // skip reloading until someone writes "update" there again.
                            writer.WriteLine(commentLine);

                            // The old header is not copied; every other line, comments included,
                            // is copied verbatim.
                            currentLine = sr.ReadLine();
                            while (currentLine != null)
                            {
                                writer.WriteLine(currentLine);

                                // Lines starting with ';' are comments. Lines without '=' are
                                // copied but ignored.
                                if (!currentLine.StartsWith(commentLine))
                                {
                                    if (currentLine.Contains(equals))
                                    {
                                        // The split is at the first '='. "Title = A = B" gives key
                                        // "Title" and value "A = B"; leading spaces of the value
                                        // are trimmed, trailing ones kept.
                                        string key = currentLine.Substring(0, currentLine.IndexOf(equals)).Trim();
                                        string value = FormatNewLines(currentLine.Substring(currentLine.IndexOf(equals) + 1).TrimStart());
                                        if (!_developerStrings.ContainsKey(key))
                                        {
                                            _developerStrings.Add(key, value);
                                        }
                                    }
                                }

                                //Exectue the loop
                                currentLine = sr.ReadLine();
                            }

                            writer.Flush();
                        }
                    }
                }

                //The file has to be disposed of before any callers can get any access to it.  Although we can 
                // partially block from reading, we cannot write
                if (DevStringTempFileExists(tmpExtension))
                {
                    File.Delete(_devStringFile);
                    File.Move(_devStringFile + tmpExtension, _devStringFile);
                }
            }
            catch (Exception ex)
            {
                //If we dont have permission, or were in the middle of an operation, its ok, just dont persist this strings file...
                if (ex.GetType() == typeof(DirectoryNotFoundException)
                    || ex.GetType() == typeof(IOException)
                    || ex.GetType() == typeof(UnauthorizedAccessException)
                    || ex.GetType() == typeof(FileNotFoundException))
                {
                    _developerStrings = null;
                }
                else
                {
                    throw ex;
                }
            }
        }

        private string FormatNewLines(String inputString)
        {
            // A literal backslash-r-backslash-n in the file becomes a real line break.
            return inputString.Replace("\\r\\n", Environment.NewLine);
        }


        #endregion

        #region Static_Create _New_Resource_Manager Method(s)
        public static ResourceManager GetResourceManager(String devStringFile, String baseName, Assembly assembly)
        {
            // With a null or missing file path, a plain ResourceManager is returned and the file
            // is never read.
            ResourceManager devRM = null;

            //Check the StringsFile isn't null and that it exists.
            if(devStringFile != null && File.Exists(devStringFile))
            {
                //Set it to a DeveloperResourceManager
                devRM = new DeveloperResourceManager(devStringFile, baseName, assembly);
            }
            else
            {
                //Set it to a ResourceManager
                devRM = new ResourceManager(baseName, assembly);
            }

            //Return the ResourceManager
            return devRM;
        }

        public static ResourceManager GetResourceManager(string devStringFile, Type resourceSource)
        {
            //Check the StringsFile isn't null and that it exists.
            if (devStringFile != null && File.Exists(devStringFile))
            {
                //Set it to a DeveloperResourceManager
                return new DeveloperResourceManager(devStringFile, resourceSource);
            }

            //Set it to a ResourceManager and Return the ResourceManager
            return new ResourceManager(resourceSource);
        }

        public static ResourceManager GetResourceManager(string devStringFile, string baseName, Assembly assembly, Type resourceSource)
        {
            //Check the StringsFile isn't null and that it exists.
            if(devStringFile != null && File.Exists(devStringFile))
            {
                //Set it to a DeveloperResourceManager and Return the ResourceManager
                return new DeveloperResourceManager(devStringFile, baseName, assembly, resourceSource);
            }

            //Set it to a ResourceManager and Return the ResourceManager
            return new ResourceManager(baseName, assembly, resourceSource);
        }
        #endregion





    }
}
