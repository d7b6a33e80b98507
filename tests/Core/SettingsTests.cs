namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;

    [Collection("Settings")]
    public class SettingsTests
    {
        private static String NewFilePath() => Path.Combine(Path.GetTempPath(), "zalbevan-tests", Guid.NewGuid().ToString("N"), "Zalbevan.ini");

        [Fact]
        public void TypedValuesKeepTheirSectionAndSurviveAReload()
        {
            var path = NewFilePath();
            using (var settings = new ZalbevanSettings(path))
            {
                settings.Set("Note", (String)null, "Window");
                settings.Set("Width", 42, "Window");
                settings.Set("Width", 7);
                settings.Set("Enabled", true, "Window");
                settings.Set("Level", "Verbose", "Window");
                settings.Set("Items", new[] { "a", "b" }, "Window");
                settings.Set("Text", "line1\nline2", "Window");
            }

            using (var settings = new ZalbevanSettings(path))
            {
                Assert.Equal(42, settings.Get("width", 0, "WINDOW"));
                Assert.Equal(7, settings.Get("Width", 0));
                Assert.True(settings.Get("Enabled", false, "Window"));
                Assert.Equal(DayOfWeek.Friday, settings.Get("Missing", DayOfWeek.Friday, "Window"));
                Assert.Equal(42L, settings.Get<Int64>("Width", 0L, "Window"));
                Assert.Equal(new[] { "a", "b" }, settings.GetArray("Items", "Window"));
                Assert.Equal("line1\nline2", settings.Get("Text", null, "Window"));
                Assert.Equal(5, settings.Get("Text", 5, "Window"));
                Assert.Equal("", settings.Get("Note", "none", "Window"));
                Assert.Equal(6, settings.GetSection("Window").Count());

                // The header lines that Save writes are comments, not settings.
                Assert.Empty(settings.GetSectionKeys(";[Section]"));
                Assert.Empty(settings.GetSectionKeys("#[Section]"));
            }

            Assert.StartsWith("#", File.ReadAllLines(path)[0]);
            Assert.DoesNotContain(File.ReadAllLines(path), l => l.StartsWith(";"));
        }

        [Fact]
        public void AChangeRaisesTheEventAndAnUnchangedValueDoesNot()
        {
            using var settings = new ZalbevanSettings(NewFilePath());
            var changes = new System.Collections.Concurrent.ConcurrentQueue<ZalbevanSettingsChangedEventArgs>();
            using var raised = new SemaphoreSlim(0);
            settings.SettingChanged += (s, e) => { changes.Enqueue(e); raised.Release(); };

            settings.Set("Name", "one", "Section");
            settings.Set("Name", "one", "Section");
            settings.Remove("Name", "Section");

            Assert.True(raised.Wait(5000) && raised.Wait(5000));
            Assert.False(raised.Wait(300));
            Assert.Contains(changes, e => e.Key == "Section.Name" && e.NewValue == "one");
            Assert.Contains(changes, e => e.Key == "Section.Name" && e.NewValue == null);
        }
    }
}
