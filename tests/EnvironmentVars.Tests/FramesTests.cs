using System;
using System.Diagnostics;
using Xunit;

namespace EnvironmentVars.Tests {

  // Each test runs its script in the real pwsh, with the built module imported.
  public class FramesTests {
    /// <summary>
    /// Runs pwsh through dotnet from the test output folder, so the relative Import-Module path
    /// finds the built DLL; only stdout is returned, trimmed of its trailing newline.
    /// </summary>
    static string Run(string script) {
      var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
      foreach (var arg in new[] { "pwsh", "-NoProfile", "-NonInteractive", "-Command", "Import-Module ./EnvironmentVars.dll; " + script }) {
        start.ArgumentList.Add(arg);
      }
      using (var process = Process.Start(start)) {
        // Reading stdout to the end before WaitForExit keeps a full pipe from stalling the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
      }
    }

    [Fact]
    public void PopRestoresVariablesAndWindowTitle() {
      // GONE is deleted and NEW created inside the frame, so the empty field expected for NEW
      // shows that Pop also removes added variables.
      var output = Run("$env:KEEP = 'a'; $env:GONE = 'x'; $Host.UI.RawUI.WindowTitle = 'first'; Push-Environment; " +
        "$env:KEEP = 'b'; Remove-Item env:GONE; $env:NEW = 'n'; $Host.UI.RawUI.WindowTitle = 'second'; Pop-Environment; " +
        "\"$env:KEEP|$env:GONE|$env:NEW|$($Host.UI.RawUI.WindowTitle)\"");
      Assert.Equal("a|x||first", output);
    }

    [Fact]
    public void PopOnEmptyStackDoesNothing() {
      // $? stays True, so popping an empty stack raises no error.
      Assert.Equal("a|True", Run("$env:A = 'a'; Pop-Environment; \"$env:A|$?\""));
    }

    [Fact]
    public void PopTakesLastPushedFirstAndNamesItWhenVerbose() {
      // 4>&1 sends the verbose message into $v so it can be compared.
      var output = Run("$env:A = '1'; Push-Environment -Description outer; $env:A = '2'; Push-Environment -Description inner; $env:A = '3'; " +
        "$v = Pop-Environment -Verbose 4>&1; \"$v|$env:A\"; $v = Pop-Environment -Verbose 4>&1; \"$v|$env:A\"");
      // Frames pop in reverse order: inner restores A to 2, then outer restores it to 1.
      Assert.Equal("Restoring inner|2\nRestoring outer|1", output);
    }
  }
}
