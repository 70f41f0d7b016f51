/*
 * Exercises the AlreFen helper in two ways: by launching the built AlreFen.exe and checking its
 * exit code and printed JSON, and by calling its static decision methods directly. Time, sleeping,
 * process probes and file-state checks are passed in as delegates, so retry, polling and timeout
 * rules are traced with a fake clock and no real waiting. The tests pin down the relaunch backoff,
 * the reopen and rollback-receipt checks, ACL validation and the progress window's display for
 * each stage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using Xunit;

public class AlreFenTests
{
  /// <summary>
  /// A 32-character lowercase hex job id; the self-test feeds its uppercase form as a bad argument,
  /// so the id check is case-sensitive.
  /// </summary>
  const string Id="0123456789abcdef0123456789abcdef";

  // Starts a built program beside the tests and returns its exit code and what it printed.
  internal static int Run(string exe,string arguments,out string output)
  {
    // Resolves the executable from the test output folder, so the helper must be built and copied
    // beside the test assembly.
    string path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,exe);
    using (Process process=Process.Start(new ProcessStartInfo(path,arguments) { UseShellExecute=false,RedirectStandardOutput=true })) {
      // Standard output is read to the end before WaitForExit; waiting first could deadlock once
      // the child fills the redirected pipe.
      output=process.StandardOutput.ReadToEnd(); process.WaitForExit(); return process.ExitCode;
    }
  }

  [Fact] public void SelfTestReportsReadinessAndBadArgumentsExit87()
  {
    string output;
    Assert.Equal(0,Run("AlreFen.exe","--self-test",out output));
    Assert.Contains("\"ready\":true",output); Assert.Contains("\"installerExecuted\":false",output);
    // Empty arguments, an uppercase id, a path-like value and a trailing extra argument must each
    // exit with 87 rather than run anything.
    foreach (string arguments in new[] { "", Id.ToUpperInvariant(), "../../x", "--display-progress "+Id+" extra" })
      Assert.Equal(87,Run("AlreFen.exe",arguments,out output));
  }

  [Fact] public void RelaunchRetriesTransientErrorsOnly()
  {
    var sleeps=new List<int>();
    // Access denied (Win32 error 5) counts as transient: three attempts with sleeps of 2000 then
    // 4000 ms, and the last error is kept as thrown.
    var error=new Win32Exception(5);
    var result=AlreFen.Relaunch(delegate() { throw error; },sleeps.Add);
    Assert.False(result.Started); Assert.Equal(3,result.Attempts); Assert.Same(error,result.Error);
    Assert.Equal(new[] { 2000, 4000 },sleeps);
    sleeps.Clear(); int calls=0;
    // An EarlyExit on the first try is also retried; the second call's process id 42 ends the loop
    // after one 2000 ms sleep.
    result=AlreFen.Relaunch(delegate() { if (++calls==1) throw new AlreFen.EarlyExit(1); return 42u; },sleeps.Add);
    Assert.True(result.Started); Assert.Equal(42u,result.ProcessId); Assert.Equal(2,result.Attempts);
    Assert.Equal(new[] { 2000 },sleeps);
    sleeps.Clear();
    // Any other exception stops at once: one attempt, no sleep.
    result=AlreFen.Relaunch(delegate() { throw new InvalidOperationException(); },sleeps.Add);
    Assert.False(result.Started); Assert.Equal(1,result.Attempts); Assert.Empty(sleeps);
  }

  [Fact] public void ReopensOnlyAfterCleanExitWithMatchingVersion()
  {
    Assert.True(AlreFen.CanReopenInstallation(0,true));
    // Reopening needs exit code 0 and a version match; 3010 is refused even when the version
    // matches.
    Assert.False(AlreFen.CanReopenInstallation(3010,true));
    Assert.False(AlreFen.CanReopenInstallation(0,false));
    Assert.True(AlreFen.SameVersion("1.2","1.2.0.0"));
    Assert.False(AlreFen.SameVersion("1.2.3","1.2.4"));
    Assert.False(AlreFen.SameVersion("beta","1.2.3"));
  }

  /// <summary>
  /// Builds a security descriptor owned by the given SID, with SYSTEM full control plus one rule
  /// for the given SID. With inheritOnly the rule only applies to children, so it has no effect on
  /// the object itself.
  /// </summary>
  static FileSystemSecurity Acl(string owner,string sid,FileSystemRights rights,bool inheritOnly=false)
  {
    FileSystemSecurity security=inheritOnly ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity();
    security.SetOwner(new SecurityIdentifier(owner));
    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-18"),FileSystemRights.FullControl,AccessControlType.Allow));
    security.AddAccessRule(inheritOnly
      ? new FileSystemAccessRule(new SecurityIdentifier(sid),rights,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.InheritOnly,AccessControlType.Allow)
      : new FileSystemAccessRule(new SecurityIdentifier(sid),rights,AccessControlType.Allow));
    return security;
  }

  [Fact] public void ValidateAclRefusesWritableOrUntrustedFiles()
  {
    const string system="S-1-5-18", users="S-1-5-32-545", installer="S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    // The owner must be trusted and ordinary users may only read; Modify for Users, or ownership
    // by Users, throws.
    AlreFen.ValidateAcl(Acl(system,users,FileSystemRights.ReadAndExecute),false);
    Assert.Throws<UnauthorizedAccessException>(() => AlreFen.ValidateAcl(Acl(system,users,FileSystemRights.Modify),false));
    Assert.Throws<UnauthorizedAccessException>(() => AlreFen.ValidateAcl(Acl(users,users,FileSystemRights.Read),false));
    // The installer SID may hold full control only when the second argument allows it.
    AlreFen.ValidateAcl(Acl(system,installer,FileSystemRights.FullControl),true);
    Assert.Throws<UnauthorizedAccessException>(() => AlreFen.ValidateAcl(Acl(system,installer,FileSystemRights.FullControl),false));
    // An inherit-only Modify rule is accepted because it does not grant write access to the
    // checked object.
    AlreFen.ValidateAcl(Acl(system,users,FileSystemRights.Modify,true),false);
  }

  [Fact] public void ReadyReplyNeedsExactlyTheFourExpectedKeys()
  {
    // A factory is used so each case changes a fresh dictionary.
    Func<Dictionary<string,object>> reply=() => new Dictionary<string,object>{{"protocol",1},{"pid",42},{"ready",true},{"build","1.2.3"}};
    Assert.True(AlreFen.ReadyReply(reply(),42,"1.2.3.0"));
    var extra=reply(); extra["extra"]=1;
    Assert.False(AlreFen.ReadyReply(extra,42,"1.2.3"));
    Assert.False(AlreFen.ReadyReply(reply(),43,"1.2.3"));
    Assert.False(AlreFen.ReadyReply(reply(),42,"1.2.4"));
    foreach (var change in new[] { new KeyValuePair<string,object>("protocol",2), new KeyValuePair<string,object>("ready",false) }) {
      var value=reply(); value[change.Key]=change.Value;
      Assert.False(AlreFen.ReadyReply(value,42,"1.2.3"));
    }
  }

  [Fact] public void InstallationOutcomeCoversEveryExit()
  {
    // 1603 with a matching version depends on the stage ("service" gives service-incomplete), a
    // version mismatch gives failed whatever the exit code, 3010 gives reboot and 0 gives
    // reopening.
    Assert.Equal("service-incomplete",AlreFen.InstallationOutcome(1603,true,"service"));
    Assert.Equal("incomplete",AlreFen.InstallationOutcome(1603,true,"finalizing"));
    Assert.Equal("failed",AlreFen.InstallationOutcome(1603,false,"service"));
    Assert.Equal("unknown",AlreFen.InstallationOutcome(0,false,"finalizing"));
    Assert.Equal("reboot",AlreFen.InstallationOutcome(3010,true,"finalizing"));
    Assert.Equal("reopening",AlreFen.InstallationOutcome(0,true,"finalizing"));
  }

  [Fact] public void ObserveReopeningReportsUntilReadyOrTimeout()
  {
    double now=0; var reports=new List<string>();
    // A probe that always throws is treated as "not ready". Reports arrive every 500 ms: the 80th
    // (index 79) is at 39.5 s, at 40 s the stage becomes reopen-incomplete, and 240 reports cover
    // 0 to 119.5 s before the method returns false.
    Assert.False(AlreFen.ObserveReopening(delegate() { throw new IOException(); },
      (stage,pid) => reports.Add(now+" "+stage+" "+pid),() => now,ms => now+=ms/1000.0));
    Assert.Equal("0 reopening 0",reports[0]);
    Assert.Equal("39.5 reopening 0",reports[79]);
    Assert.Equal("40 reopen-incomplete 0",reports[80]);
    Assert.Equal(240,reports.Count);
    now=0; reports.Clear();
    // The probe returns pid 7 from 45 s onward, after the 40 s switch, so the last two reports are
    // reopen-incomplete 0 then complete 7.
    Assert.True(AlreFen.ObserveReopening(() => now>=45 ? 7u : 0u,
      (stage,pid) => reports.Add(stage+" "+pid),() => now,ms => now+=ms/1000.0));
    Assert.Equal("complete 7",reports[reports.Count-1]);
    Assert.Equal("reopen-incomplete 0",reports[reports.Count-2]);
  }

  static Dictionary<string,object> Receipt(string tick="390000")
  {
    // A receipt that passes every check below; completedTick is a string compared against the
    // current tick.
    return new Dictionary<string,object>{{"schema",1},{"jobId",Id},{"setupPid",77},{"setupBirth","1234"},
      {"txId",new string('b',32)},{"oldExeSha256",new string('c',64)},{"oldExeId",new string('d',24)},
      {"oldRootId",new string('e',24)},{"oldVersion","1.2.3"},{"completedRollback",true},{"completedTick",tick}};
  }

  [Fact] public void RollbackReceiptMustBeFreshAndExact()
  {
    // With now at 500000, a tick 110000 old passes, one 130000 old is stale and one 1 ahead is
    // refused as future. Any extra key, another job id or a two-part oldVersion also fails.
    Assert.True(AlreFen.RollbackReceipt(Receipt(),Id,77,"1234",500000));
    var extra=Receipt(); extra["extra"]=1;
    Assert.False(AlreFen.RollbackReceipt(extra,Id,77,"1234",500000));
    Assert.False(AlreFen.RollbackReceipt(Receipt(),new string('f',32),77,"1234",500000));
    Assert.False(AlreFen.RollbackReceipt(Receipt("370000"),Id,77,"1234",500000));
    Assert.False(AlreFen.RollbackReceipt(Receipt("500001"),Id,77,"1234",500000));
    var shortVersion=Receipt(); shortVersion["oldVersion"]="1.2";
    Assert.False(AlreFen.RollbackReceipt(shortVersion,Id,77,"1234",500000));
    // RestoredIdentity needs the root id, exe id, version and exe hash to all match the receipt; a
    // different hash alone fails.
    Assert.True(AlreFen.RestoredIdentity(Receipt(),new string('e',24),new string('d',24),"1.2.3",new string('c',64)));
    Assert.False(AlreFen.RestoredIdentity(Receipt(),new string('e',24),new string('d',24),"1.2.3",new string('a',64)));
  }

  [Fact] public void ClaimRollbackReceiptMovesItOnce()
  {
    string folder=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    try {
      string receipt=Path.Combine(folder,"r.json"), used=Path.Combine(folder,"u.json");
      File.WriteAllText(receipt,"{}");
      // When the third delegate reports true the claim is refused and the receipt stays in place.
      Assert.False(AlreFen.ClaimRollbackReceipt(receipt,used,() => true));
      Assert.True(File.Exists(receipt)); Assert.False(File.Exists(used));
      // A successful claim moves the receipt to the used path.
      Assert.True(AlreFen.ClaimRollbackReceipt(receipt,used,() => false));
      Assert.False(File.Exists(receipt)); Assert.True(File.Exists(used));
      File.WriteAllText(receipt,"{}");
      // A second claim fails while the used file exists, and the new receipt is left where it is.
      Assert.False(AlreFen.ClaimRollbackReceipt(receipt,used,() => false));
      Assert.True(File.Exists(receipt));
    } finally { Directory.Delete(folder,true); }
  }

  [Fact] public void AwaitRollbackReceiptStopsWhenUsedOrLate()
  {
    long now=0; int polls=0;
    // The first delegate signals the receipt was used, and it is true on the fourth poll; three
    // 250 ms sleeps leave the clock at 750.
    Assert.True(AlreFen.AwaitRollbackReceipt(() => ++polls>3,() => false,() => now,ms => now+=ms));
    Assert.Equal(750,now);
    // When the second delegate reports lateness the method returns false before sleeping, shown by
    // a sleep that would throw.
    Assert.False(AlreFen.AwaitRollbackReceipt(() => false,() => true,() => 0,ms => { throw new InvalidOperationException(); }));
    now=0;
    // With neither signal the wait ends at the 120000 ms limit.
    Assert.False(AlreFen.AwaitRollbackReceipt(() => false,() => false,() => now,ms => now+=ms));
    Assert.Equal(120000,now);
  }

  [Fact] public void NormalRollbackIdentityNeedsMediumUnelevatedUser()
  {
    const string user="S-1-5-21-1-2-3-1001";
    // Requires not elevated, the medium integrity SID S-1-16-8192, equal third and fourth values
    // and a user SID. High integrity, elevation, a mismatch or SYSTEM each fail.
    Assert.True(AlreFen.NormalRollbackIdentity(false,"S-1-16-8192",2,2,user,user));
    Assert.False(AlreFen.NormalRollbackIdentity(false,"S-1-16-12288",2,2,user,user));
    Assert.False(AlreFen.NormalRollbackIdentity(true,"S-1-16-8192",2,2,user,user));
    Assert.False(AlreFen.NormalRollbackIdentity(false,"S-1-16-8192",3,2,user,user));
    Assert.False(AlreFen.NormalRollbackIdentity(false,"S-1-16-8192",2,2,"S-1-5-18","S-1-5-18"));
  }

  [Fact] public void ResolveDisplayedProgressCompletesOnlyAReadyReopen()
  {
    var value=new Dictionary<string,object>{{"stage","reopening"},{"exitCode",0}};
    // A ready probe yields a new dictionary marked complete with the pid; the input keeps its
    // reopening stage.
    var shown=AlreFen.ResolveDisplayedProgress(value,() => 9u);
    Assert.Equal("complete",shown["stage"]); Assert.Equal(9u,shown["applicationPid"]);
    Assert.Equal("reopening",value["stage"]); Assert.False(value.ContainsKey("applicationPid"));
    // A zero pid or a throwing probe returns the same instance unchanged, as does a nonzero exit
    // code.
    Assert.Same(value,AlreFen.ResolveDisplayedProgress(value,() => 0u));
    Assert.Same(value,AlreFen.ResolveDisplayedProgress(value,delegate() { throw new IOException(); }));
    var failed=new Dictionary<string,object>{{"stage","reopening"},{"exitCode",1}};
    Assert.Same(failed,AlreFen.ResolveDisplayedProgress(failed,() => 9u));
  }

  [Fact] public void ProgressFormShowsEachReading()
  {
    var state=new Dictionary<string,object>();
    using (var form=new UpdateProgressForm("1.2.3",() => state)) {
      // The form's controls are private fields, read by reflection.
      Func<string,object> field=name => typeof(UpdateProgressForm).GetField(name,System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(form);
      var phase=(Label)field("phase"); var detail=(Label)field("detail"); var bar=(ProgressBar)field("bar");
      form.RefreshProgress();
      // With no stage the waiting text is shown.
      Assert.Equal("Durum bilgisi bekleniyor",phase.Text);
      state["stage"]="failed"; state["exitCode"]=1603;
      form.RefreshProgress();
      Assert.EndsWith("Hata kodu: 1603",detail.Text);
      // A failed stage appends the exit code to the detail text and shows an empty continuous bar.
      Assert.Equal(ProgressBarStyle.Continuous,bar.Style); Assert.Equal(0,bar.Value);
      // An updatedAt 30 seconds old makes a running stage show the waiting text with a marquee
      // bar.
      state["stage"]="configuring"; state["updatedAt"]=DateTime.UtcNow.AddSeconds(-30).ToString("o");
      form.RefreshProgress();
      Assert.Equal("Durum bilgisi bekleniyor",phase.Text); Assert.Equal(ProgressBarStyle.Marquee,bar.Style);
      state["stage"]="complete";
      form.RefreshProgress();
      Assert.Equal("Güncelleme tamamlandı",phase.Text); Assert.Equal(100,bar.Value);
    }
  }
}
