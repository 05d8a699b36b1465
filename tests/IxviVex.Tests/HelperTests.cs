using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Act.Framework.Activities;
using Act.Framework.Contacts;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxviVex.Tests
{
    /// <summary>
    /// Runs only on Windows, where the Win32 calls it needs exist.
    /// </summary>
    public sealed class WindowsFactAttribute : FactAttribute
    {
        public WindowsFactAttribute() { if (Environment.OSVersion.Platform != PlatformID.Win32NT) Skip = "Calls advapi32 and kernel32, which only Windows has."; }
    }

    /// <summary>
    /// The small helpers: zip files, the sort classes, the service settings file, reflection, assembly versions, the registry.
    /// </summary>
    public class HelperTests
    {
        /// <summary>
        /// Each call makes a new folder named by a GUID, so tests never share or overwrite each
        /// other's files.
        /// </summary>
        static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ixvivex-helper-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        static Dictionary<string, string> Entries(string zip)
        {
            using (var archive = ZipFile.OpenRead(zip))
                return archive.Entries.ToDictionary(e => e.FullName.Replace('\\', '/'), e => new StreamReader(e.Open()).ReadToEnd());
        }

        [Fact]
        public void ZipFilesZipsFilesAndAFolder()
        {
            var folder = NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "in", "sub"));
            File.WriteAllText(Path.Combine(folder, "in", "a.txt"), "A");
            File.WriteAllText(Path.Combine(folder, "in", "sub", "b.txt"), "B");
            var zip = Path.Combine(folder, "files.zip");

            // CreateZip returns the path it was given and stores each file under its bare name,
            // without its folder.
            Assert.Equal(zip, ZipFiles.CreateZip(zip, new[] { Path.Combine(folder, "in", "a.txt") }));
            // A second call on an existing zip adds to it, so both entries are expected
            // afterwards.
            ZipFiles.CreateZip(zip, new[] { Path.Combine(folder, "in", "sub", "b.txt") });
            Assert.Equal(new Dictionary<string, string> { ["a.txt"] = "A", ["b.txt"] = "B" }, Entries(zip));

            // Entries keep their path below the folder, so b.txt appears as sub/b.txt.
            var folderZip = ZipFiles.CreateZipFromDirectory(Path.Combine(folder, "folder.zip"), Path.Combine(folder, "in"));
            Assert.Equal(new Dictionary<string, string> { ["a.txt"] = "A", ["sub/b.txt"] = "B" }, Entries(folderZip));
            // Unlike CreateZip, this refuses an existing zip instead of adding to it.
            Assert.Throws<IOException>(() => ZipFiles.CreateZipFromDirectory(folderZip, Path.Combine(folder, "in")));
        }

        [Fact]
        public void ExchangeIcsComparersOrderByCreateDateAndDisplayName()
        {
            var al = ActSdkTests.LogOn(ActSdkTests.CopySample());
            var opp = al.Opportunities.getOppportunity(new Guid("00000000-0000-0000-0000-000000001191"));
            al.Opportunities.add_OpportunityProduct(opp, "Gadget", "G-1", 2m, 5m, 2m);
            // Reversed with a null appended, so the comparer has to reorder and place a null. The
            // expected order puts null first, then the older product before the one just added.
            var products = opp.GetProducts(null).Cast<OpportunityProduct>().Reverse().Append(null).ToList();
            products.Sort(new ProductSort_CreateDate());
            Assert.Equal(new[] { null, "Widget", "Gadget" }, products.Select(p => p?.Name));

            var activities = new List<Activity> { null, al.Activities.GetActivities(new DateTime(2000, 1, 1), null, null)[0] };
            activities.Sort(new ActivityCreateDate_Sort());
            // This comparer puts null after an activity, the opposite of the product comparer.
            Assert.Null(activities[1]);

            var fields = Enumerable.Reverse(al.actfwk.Contacts.GetContactFieldDescriptors()).Prepend(null).ToList();
            fields.Sort(new ContactFieldDescriptor_Sort());
            // Here null sorts last, and the rest follow the current culture's order of display
            // names.
            Assert.Null(fields.Last());
            Assert.Equal(fields.Take(fields.Count - 1).Select(f => f.DisplayName).OrderBy(n => n, StringComparer.CurrentCulture), fields.Take(fields.Count - 1).Select(f => f.DisplayName));
        }

        [Fact]
        public void SortClassesOrderFieldsTemplatesAndCharacters()
        {
            var al = ActSdkTests.LogOn(ActSdkTests.CopySample());
            var fields = al.actfwk.Contacts.GetContactFieldDescriptors().Cast<MutableEntityFieldDescriptor>().Reverse().ToList();
            fields.Sort(new SortFieldDescriptors());
            Assert.Equal(fields.Select(f => f.DisplayName).OrderBy(n => n, StringComparer.CurrentCulture), fields.Select(f => f.DisplayName));

            // The newest of the templates a name matches, by the sort on modified dates.
            var templates = al.templatepath;
            // Written out of date order, with the newest in the middle, so neither write order nor
            // name order yields the expected file. templatepath is joined without a separator, so
            // it must end with one.
            foreach (var (name, days) in new[] { ("Quote-b.docx", -3), ("Quote-new.docx", -1), ("Quote-a.docx", -2) })
            {
                File.WriteAllText(templates + name, name);
                File.SetLastWriteTimeUtc(templates + name, DateTime.UtcNow.AddDays(days));
            }
            // Backslashes are turned into slashes so GetFileName finds the name on any platform.
            Assert.Equal("Quote-new.docx", Path.GetFileName(al.getTemplateFileName("Quote.docx", true).Replace('\\', '/')));

            // Distinct keeps the first of each case-insensitive group: "aAbBcCa" gives a, b, c.
            Assert.Equal("abc", new string("aAbBcCa".Distinct(new CaseInsensitiveComparer()).ToArray()));
        }

        [Fact]
        public void ServiceSettingsSaveAndLoadTheirJsonFile()
        {
            var file = Path.Combine(NewFolder(), "service.json");
            new ServiceSettings { createOnMatch = true, actDatabase = "crm", msTenentId = "tenant", emailSubjects = new List<string> { "Lead", "Enquiry" } }.Save(file);
            // The key is written with the member's own spelling.
            Assert.Equal("tenant", (string)JObject.Parse(File.ReadAllText(file))["msTenentId"]);

            var loaded = ServiceSettings.Load(file);
            Assert.True(loaded.createOnMatch);
            Assert.Equal("crm", loaded.actDatabase);
            Assert.Equal(new[] { "Lead", "Enquiry" }, loaded.emailSubjects);
        }

        /// <summary>
        /// Every member here is private, apart from the protected constructor Derived needs, so
        /// only reflection reaches them.
        /// </summary>
        class Holder
        {
            int count;
            string Label { get; set; }
            Holder(int n) { count = n; }
            protected Holder() { }
            int Twice(int n) => 2 * n;
        }

        class Derived : Holder
        {
            string name;
        }

        [Fact]
        public void ReflectionReachesNonPublicMembers()
        {
            // ActLibrary logs on this way when version checks are suppressed.
            Assert.True(new ActLibrary(ActSdkTests.CopySample(), "localhost", "Chris", "Chris#2024", true).isLoggedIn());

            // The int parameter type selects the private constructor over the parameterless one.
            var holder = Reflection.invokeConstructor(typeof(Holder), new[] { typeof(int) }, new object[] { 3 });
            Assert.Equal(3, Reflection.getMember(holder, "count"));
            Reflection.setProperty(holder, "Label", "x");
            Assert.Equal("x", Reflection.getProperty(holder, "Label"));
            Assert.Equal(8, Reflection.invokeMethod(holder, "Twice", new object[] { 4 }));

            var derived = new Derived();
            Reflection.setMember(derived, "name", "d");
            Assert.Equal("d", Reflection.getMember(derived, "name"));
            // count, Label and Twice belong to Holder, so from a Derived instance they are reached
            // through the Base variants.
            Reflection.setBaseMember(derived, "count", 5);
            Assert.Equal(5, Reflection.getBaseMember(derived, "count"));
            Reflection.setBaseProperty(derived, "Label", "y");
            Assert.Equal("y", Reflection.getBaseProperty(derived, "Label"));
            // Twice(5) = 10.
            Assert.Equal(10, Reflection.invokeBaseMethod(derived, "Twice", new object[] { 5 }));
        }

        [Fact]
        public void AssemblySplitsVersionsIntoTheirParts()
        {
            // This Assembly is the project's version type, parsed from a dotted string. Its third
            // part is Release, where System.Version calls it Build.
            var version = new Assembly("5.3.2.7");
            Assert.Equal(new[] { 5, 3, 2, 7 }, new[] { version.Major, version.Minor, version.Release, version.Revision });

            // The helper layer's own assembly, as ActLibrary reads it.
            var plugin = ActSdkTests.LogOn(ActSdkTests.CopySample()).Plugin;
            var program = typeof(ActLibrary).Assembly.GetName();
            Assert.Equal("ContactSync", plugin.Name);
            Assert.Equal(program.Version.ToString(4), plugin.Version);
            Assert.Equal(new[] { program.Version.Major, program.Version.Minor, program.Version.Build, program.Version.Revision }, new[] { plugin.Major, plugin.Minor, plugin.Release, plugin.Revision });
            // The file is ActLibrary's assembly, not the test assembly.
            Assert.Equal(typeof(ActLibrary).Assembly.Location, Assembly.GetExecutingFilename());
        }

        [WindowsFact]
        public void Wow64ReadsRegistryValuesAndSubKeysAndSystemSettingsTheSystemLocale()
        {
            // The key sits under HKEY_CURRENT_USER so the test needs no administrator rights. The
            // key and its subkeys are removed in the finally block.
            const string key = @"Software\IxviVexTests";
            using (var k = Registry.CurrentUser.CreateSubKey(key))
            {
                k.SetValue("Text", "hello");
                k.SetValue("Number", 42, RegistryValueKind.DWord);
                k.SetValue("Lines", new[] { "a", "b" }, RegistryValueKind.MultiString);
                k.SetValue("Folder", @"%WINDIR%\Temp", RegistryValueKind.ExpandString);
                k.CreateSubKey("One").Dispose();
                k.CreateSubKey("Two").Dispose();
            }
            try
            {
                var user = WOW64.RegHive.HKEY_CURRENT_USER;
                var view = WOW64.RegView.Default;
                Assert.True(WOW64.RegCanOpenKey(user, view, key, false));
                Assert.False(WOW64.RegCanOpenKey(user, view, key + @"\Missing", false));
                Assert.Equal("hello", WOW64.RegGetValue(user, view, key, "Text"));
                // A DWord comes back as a boxed int.
                Assert.Equal(42, WOW64.RegGetValue(user, view, key, "Number"));
                Assert.Equal(new[] { "a", "b" }, (string[])WOW64.RegGetValue(user, view, key, "Lines"));
                // An ExpandString value comes back with its variables expanded.
                Assert.Equal(Environment.ExpandEnvironmentVariables(@"%WINDIR%\Temp"), WOW64.RegGetValue(user, view, key, "Folder"));
                // Sorted because the test does not rely on the order in which subkeys are listed.
                Assert.Equal(new[] { "One", "Two" }, WOW64.RegGetSubKeyNames(user, view, key).OrderBy(n => n));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key);
            }

            // The system locale is kept in hexadecimal as the default value of Nls\Locale.
            var locale = (string)WOW64.RegGetValue(WOW64.RegHive.HKEY_LOCAL_MACHINE, WOW64.RegView.Default, @"SYSTEM\CurrentControlSet\Control\Nls\Locale", "");
            // For example, "0409" parses to 1033.
            Assert.Equal(int.Parse(locale, NumberStyles.HexNumber), SystemSettings.getSystemRegionalSettings().LCID);
        }
    }
}
