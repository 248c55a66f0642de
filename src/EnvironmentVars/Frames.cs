/*
 * Saves the process environment variables and the host window title onto a static stack, then
 * later puts back the newest saved state. Push-Environment captures a frame and pushes it, and
 * Pop-Environment pops one and restores it, so saves and restores pair up last in, first out. A
 * restore first removes variables absent from the snapshot, then writes back the saved values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;

namespace EnvironmentVars {

  public sealed class Frames {
    static Stack<EnvironmentFrame> _environmentStack;
    internal static Stack<EnvironmentFrame> EnvironmentStack {
      get {
        // The stack is created on first access and is static, so frames stay for the life of the
        // loaded process.
        return _environmentStack ?? (_environmentStack = new Stack<EnvironmentFrame>());
      }
    }
  }

  public sealed class EnvironmentFrame {
    readonly IDictionary _variables;
    public EnvironmentFrame(string description = "", PSHost host = null) {
      // With no host the title is empty, and Restore changes the title only when it is given a
      // host.
      WindowTitle = host == null ? "" : host.UI.RawUI.WindowTitle;
      Timestamp = DateTime.Now;
      Description = description ?? string.Empty;

      var entries = Environment.GetEnvironmentVariables();
      // The snapshot is kept ordered by variable name.
      this._variables = new SortedDictionary<string, string>();
      foreach (DictionaryEntry item in entries) {
        this._variables.Add(item.Key, item.Value);
      }
    }

    public string WindowTitle { get; private set; }
    public string Description { get; private set; }
    public DateTime Timestamp { get; private set; }
    public IDictionary Variables { get { return this._variables; } }

    public void Restore(PSHost host = null) {
      var entries = Environment.GetEnvironmentVariables();
      foreach (DictionaryEntry item in entries) {
        // A variable defined after the push is deleted here by setting it to null.
        if (!this.Variables.Contains(item.Key)) {
          Environment.SetEnvironmentVariable((string)item.Key, null);
        }
      }
      // Every saved variable is then written back, overwriting any later change.
      foreach (DictionaryEntry item in this.Variables) {
        Environment.SetEnvironmentVariable((string)item.Key, (string)item.Value);
      }

      if (host != null) {
        host.UI.RawUI.WindowTitle = WindowTitle;
      }
    }

  }

  [Cmdlet(VerbsCommon.Pop, "Environment")]
  public sealed class PopEnvironmentCommand : PSCmdlet {
    protected override void EndProcessing() {
      // An empty stack makes Pop-Environment return quietly instead of throwing.
      var frame = Frames.EnvironmentStack.Count == 0 ? null : Frames.EnvironmentStack.Pop();

      if (frame == null) { return; }

      if (!string.IsNullOrEmpty(frame.Description)) {
        WriteVerbose("Restoring " + frame.Description);
      }
      frame.Restore(Host);
    }
  }

  [Cmdlet(VerbsCommon.Push, "Environment")]
  public sealed class PushEnvironmentCommand : PSCmdlet {
    [Parameter]
    public string Description { get; set; }
    protected override void EndProcessing() {
      var frame = new EnvironmentFrame(Description, Host);
      Frames.EnvironmentStack.Push(frame);
    }
  }
}
