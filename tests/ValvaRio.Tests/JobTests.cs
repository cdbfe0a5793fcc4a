using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ValvaRio.Tests
{
    public class JobTests
    {
        public JobTests() { Sim.Reset(); }

        [Fact]
        public void Job01_StartsConnectsAndEnablesButtons()
        {
            Assert.True(Sim.ButtonsDisabledBeforeConnect);
            Assert.Matches(@"^ValvaRio \(1\.\d\d b\d\d\) © 2020 MELBETRA-SI$", Sim.Ui(() => Sim.Main.Text));
            Assert.True(Sim.Ui(() => Sim.Button("bScanScenery").Enabled && Sim.Button("bSwitchToTug").Enabled && Sim.Button("bAttach").Enabled));
            Assert.False(File.Exists(Path.Combine(Sim.ConfigDir, "left.pln")) || File.Exists(Path.Combine(Sim.ConfigDir, "left.hdf")));
            Assert.True(File.Exists(Path.Combine(Sim.ConfigDir, "LTD_AP_DB.sqlite")));
        }
    }
}
