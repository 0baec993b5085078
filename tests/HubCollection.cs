using System;
using System.IO;
using Xunit;

namespace MRPlayer2.Tests
{
    // The tests that serve or use the hub's pipe _PIPE_CMD_CENTER_ run one after another
    [CollectionDefinition("_PIPE_CMD_CENTER_")]
    public class HubCollection : ICollectionFixture<ProgramBaseDirectory>
    {
    }

    // vstest on Mono gives the test domain a base directory without the trailing separator that the
    // program's own domain has; the plugins append "plugins\..." to it, as they do in the program
    public class ProgramBaseDirectory
    {
        public ProgramBaseDirectory()
        {
            string b = AppDomain.CurrentDomain.BaseDirectory;
            var noCopy = typeof(AppDomain).GetProperty("SetupInformationNoCopy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (!b.EndsWith(Path.DirectorySeparatorChar.ToString()) && noCopy != null)
                ((AppDomainSetup)noCopy.GetValue(AppDomain.CurrentDomain)).ApplicationBase = b + Path.DirectorySeparatorChar;
        }
    }

    // The console log that a test reads while the plugins' threads write to it
    public class ConsoleLog : StringWriter
    {
        public override void Write(char value) { lock (this) base.Write(value); }
        public override void Write(char[] buffer, int index, int count) { lock (this) base.Write(buffer, index, count); }
        public override void Write(string value) { lock (this) base.Write(value); }
        public override string ToString() { lock (this) return base.ToString(); }
    }
}
