/*
 * Checks that the two admin switches count as worker commands and "--help" does not. It also
 * checks that RunWorker returns 2 both for a remove whose stage is a fresh folder outside the
 * transfer folder and for an install switch given with no further arguments.
 */
using PelnoDor.Hub.Services;

namespace PelnoDor.Hub.Tests;

public class ElevatedWorkerTests
{
    [Fact]
    public void WorkerSwitchesAreRecognisedAndAStageOutsideTheTransferFolderExitsWithTwo()
    {
        Assert.True(ElevatedPluginOperations.IsWorkerCommand("--rs-hub-admin-install"));
        Assert.True(ElevatedPluginOperations.IsWorkerCommand("--rs-hub-admin-remove"));
        Assert.False(ElevatedPluginOperations.IsWorkerCommand("--help"));

        Assert.Equal(2, ElevatedPluginOperations.RunWorker(["--rs-hub-admin-remove", TestEnvironment.NewFolder(), "Synth.vst3"]));
        Assert.Equal(2, ElevatedPluginOperations.RunWorker(["--rs-hub-admin-install"]));
    }
}
