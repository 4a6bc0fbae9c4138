/*
 * Checks rules that need no server. The launcher's exe must embed its view and assets, and the
 * view must name every element the code looks up. Path, news, install-folder and job-folder checks
 * must refuse bad input.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace BrateRio.Tests
{
    public sealed class RuleTests
    {
        // Job 1: the window loads the view and the assets from its own exe, and finds every element by name.
        [Fact]
        public void ExeHoldsTheViewWithEveryElementTheWindowLooksUpAndTheAssets()
        {
            Assembly exe = typeof(Worker).Assembly;
            foreach (string asset in new[] { "logo.jpg", "poster.jpg", "launcher.ico", "background.mp4" })
                using (Stream stream = exe.GetManifestResourceStream("BrateRio.Asset." + asset)) Assert.True(stream != null && stream.Length > 0, asset);
            XDocument view;
            using (Stream stream = exe.GetManifestResourceStream("BrateRio.UI.xaml")) view = XDocument.Load(stream);
            Assert.Equal("Grid", view.Root.Name.LocalName);
            // x:Name is in the XAML namespace, so it has to be looked up there, not as a plain
            // Name. ToDictionary also fails the test if two elements share a name.
            XName key = XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml");
            var named = view.Descendants().Where(x => x.Attribute(key) != null).ToDictionary(x => x.Attribute(key).Value, x => x.Name.LocalName);
            // Finds the lookups by scanning the window's source: E<Button>("Play") gives the name
            // Play with the type Button, and Text("Status") gives Status with the type TextBlock.
            string code = File.ReadAllText(Path.Combine(StandIn.Project, "src", "BrateRio.cs"));
            var lookups = Regex.Matches(code, "E<(\\w+)>\\(\"(\\w+)\"\\)").Cast<Match>().Select(m => new { Name = m.Groups[2].Value, Type = m.Groups[1].Value })
                .Concat(Regex.Matches(code, "Text\\(\"(\\w+)\"").Cast<Match>().Select(m => new { Name = m.Groups[1].Value, Type = "TextBlock" })).ToList();
            // Guards against the patterns matching nothing, which would let the loop pass without
            // checking anything.
            Assert.NotEmpty(lookups);
            foreach (var lookup in lookups)
            {
                Assert.True(named.ContainsKey(lookup.Name), lookup.Name);
                // A FrameworkElement lookup accepts any element type, so only its name is checked.
                if (lookup.Type != "FrameworkElement") Assert.Equal(lookup.Type, named[lookup.Name]);
            }
        }

        [Theory]
        [InlineData("System/../Core.u")]
        [InlineData("System/CON.u")]
        [InlineData("Tools/Core.u")]
        [InlineData("System/Core.exe")]
        public void SafePathRefusesTraversalDevicesAndWhatItsTableLacks(string name)
        {
            // Cases, in order: a .. segment, the reserved device name CON, a folder the table
            // lacks, and an extension it lacks.
            Assert.False(PatchEngine.SafePath(name));
        }

        [Fact]
        public void NewsItemWithoutTitleOrBodyIsRefused()
        {
            Assert.Throws<FormatException>(() => NewsFeed.Parse("{\"news\": [{\"title\": \"Tiada isi\"}]}"));
            Assert.Throws<FormatException>(() => NewsFeed.Parse("{\"news\": [{\"body\": \"Tiada tajuk\"}]}"));
        }

        [Fact]
        public void InstallRefusesAFolderThatIsNotEmpty()
        {
            string root = StandIn.Folder();
            StandIn.Write(Path.Combine(root, "save.txt"), "milik pengguna");
            var error = Assert.Throws<PatchFailure>(() => FullClientInstaller.Install(root, null, CancellationToken.None).GetAwaiter().GetResult());
            Assert.Equal("Pilih folder kosong untuk memasang full client.", error.Message);
            // The refusal must leave the user's file untouched.
            Assert.Equal("milik pengguna", File.ReadAllText(Path.Combine(root, "save.txt")));
        }

        [Fact]
        public void WorkerRefusesAJobFolderOutsideBrateRioJobs()
        {
            string root = StandIn.Folder();
            // CS.exe makes the root look like a client, so exit code 2 must come from the job
            // folder lying outside BrateRioJobs.
            StandIn.Write(Path.Combine(root, "System", "CS.exe"), "game");
            Assert.Equal(2, Worker.Run(root, Path.Combine(Path.GetTempPath(), "OtherJobs", Guid.NewGuid().ToString("N"))));
        }
    }
}
