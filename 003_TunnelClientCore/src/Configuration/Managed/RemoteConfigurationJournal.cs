/*
 * Keeps a per-store JSON journal, held in a private directory beside the store, of remote
 * configuration commands, so each command is applied at most once and its outcome can be replayed
 * or queried later. Commands come in through Apply or ApplyManaged, are checked, recorded as
 * "Intent", handed to the store, and end as a status that is stored durably. Managed entries also
 * carry an Application record whose Phase moves from Requested through Reconnecting to Applied,
 * Failed, Unknown or RetiredUnknown as ArmReconnect, ObserveReplacement, TryObserveForwarding and
 * ObserveRetirement report progress. Every mutation runs inside the store's remote lease and ends
 * in an atomic file replace, with optional checkpoint callbacks between steps.
 */
using System.Diagnostics;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Tunnel;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Supervision;

namespace Tunnel.ClientCore.Configuration.Managed;

internal sealed partial class RemoteConfigurationJournal
{
    /// <summary>
    /// Entry cap; once reached, ApplyLocked rejects new commands until Prune removes old ones.
    /// </summary>
    internal const int MaximumEntries=512;
    /// <summary>
    /// Byte cap on the serialized journal, checked in Write before anything reaches disk.
    /// </summary>
    internal const int MaximumBytes=1048576;
    /// <summary>
    /// Unknown JSON members are refused, so a file with extra fields fails to deserialize instead
    /// of being silently rewritten without them.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
    /// <summary>
    /// _checkpoint receives named step labels such as "after-intent" between durable writes, so a
    /// caller can interrupt at each point.
    /// </summary>
    private readonly TunnelSetStore _store; private readonly string _directory; private readonly string _state; private readonly TimeSpan _retention; private readonly Func<DateTimeOffset> _clock; private readonly Action<string>? _checkpoint;
    /// <summary>
    /// Retention defaults to seven days and must lie between one minute and thirty days or the
    /// constructor throws.
    /// </summary>
    internal RemoteConfigurationJournal(TunnelSetStore store,TimeSpan? retention=null,Func<DateTimeOffset>? clock=null,Action<string>? checkpoint=null){
        _store=store;_directory=store.Path+".remote-config";_state=Path.Combine(_directory,"state.json");_retention=retention??TimeSpan.FromDays(7);_clock=clock??(()=>DateTimeOffset.UtcNow);_checkpoint=checkpoint;
        if(_retention<TimeSpan.FromMinutes(1)||_retention>TimeSpan.FromDays(30))throw new ArgumentOutOfRangeException(nameof(retention));
    }
    internal TunnelConfigurationStoreResult Apply(RemoteConfigurationCommand command){
        // Any exception, including a lease failure, is reported as Unknown rather than thrown,
        // because the command may or may not have taken effect.
        try{return _store.WithRemoteLease(()=>ApplyLocked(command,null));}catch{return new(TunnelConfigurationStoreStatus.Unknown);}
    }
    internal TunnelConfigurationStoreResult ApplyManaged(RemoteConfigurationCommand command,ManagedConfigurationBinding binding,Action<TunnelConfigurationSnapshot,TunnelConfigurationSnapshot,Guid>? committed=null){
        try{
            return _store.WithRemoteLease(()=>ApplyLocked(command,binding,committed));
        }catch{return new(TunnelConfigurationStoreStatus.Unknown);}
    }
    /// <summary>
    /// The digest is SHA-256 over the command's JSON form, so a reused CommandId with any different
    /// field is detected as a conflict.
    /// </summary>
    private static string Digest(RemoteConfigurationCommand command)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(command,Json)));
    private TunnelConfigurationStoreResult ApplyLocked(RemoteConfigurationCommand command,ManagedConfigurationBinding? binding,Action<TunnelConfigurationSnapshot,TunnelConfigurationSnapshot,Guid>? committed=null)
    {
        // A managed binding must name the same slot, license and tunnel as the command and carry
        // non-empty session and run ids; an authenticated protocol, if present, must be TCP or
        // UDP.
        if(binding is not null&&(binding.OwnedSlotId!=command.AgentIdentity||binding.LicenseId!=command.LicenseId||binding.TunnelId!=command.TunnelId||binding.SessionId==Guid.Empty||binding.RunId==Guid.Empty||binding.AuthenticatedProtocol is {} authenticated&&authenticated is not(Tunnel2.TunnelServer.Infrastructure.Contracts.SessionProtocol.Tcp or Tunnel2.TunnelServer.Infrastructure.Contracts.SessionProtocol.Udp)))return new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Rejected);
        bool managed=binding is not null;
        // CommandId must be a time-ordered GUID whose embedded milliseconds Timestamp can read;
        // those milliseconds are the ordering key against the replay floor.
        if(!Timestamp(command.CommandId,out long milliseconds)||command.AgentIdentity==Guid.Empty||command.LicenseId==Guid.Empty||command.TunnelId==Guid.Empty||command.Request is null)return new(TunnelConfigurationStoreStatus.Rejected);
        if(command.IssuedBy?.Length>256||command.Request.Backend?.Length>8192||command.Request.ExpectedRevision?.Length>256)return new(TunnelConfigurationStoreStatus.Rejected);
        string digest=Digest(command);
        // Duplicate lookup happens before any clock checks, so a retried command still gets its
        // recorded answer after its deadline has passed.
        var state=Load(true);var existing=state.Entries.SingleOrDefault(x=>x.CommandId==command.CommandId&&x.AgentIdentity==command.AgentIdentity);
        if(existing is not null){
            if(existing.Digest!=digest)return new(TunnelConfigurationStoreStatus.Conflict){ConflictReason=TunnelConfigurationConflictReason.Command};
            // An entry left Prepared or Unknown with a commit proof is finished through the
            // store's recovery; if that still fails, the recorded status is returned unchanged.
            if(existing.Proof is not null&&existing.Status is "Prepared"or"Unknown"){
                var recovered=_store.RecoverRemoteCommit(existing.Proof);if(recovered.Status==TunnelConfigurationStoreStatus.Stored){existing.Status="Stored";existing.Revision=recovered.Revision;Write(state);return recovered;}
            }
            return Result(existing);
        }
        // Commands at or below the floor are answered Unknown, because their entries may already
        // have been pruned and replay cannot be told apart from a new command.
        if(milliseconds<=state.RejectBeforeMilliseconds)return new(TunnelConfigurationStoreStatus.Unknown);
        var now=_clock();
        // The issue time must equal the GUID's milliseconds, and the deadline must fall after
        // issue by at most 30 seconds, be within clock skew of now, and not yet have passed.
        if(command.IssuedAtUtc.ToUnixTimeMilliseconds()!=milliseconds||command.DeadlineUtc<=command.IssuedAtUtc||command.DeadlineUtc-command.IssuedAtUtc>TimeSpan.FromSeconds(30)||!RemoteConfigurationTiming.IssuedWithinClockSkew(command.IssuedAtUtc,now)||command.DeadlineUtc<=now)return new(TunnelConfigurationStoreStatus.Unknown);
        // The stopwatch bounds the work by the remaining wall-clock budget using a monotonic
        // timer, so a wall-clock jump backwards cannot stretch the deadline.
        var elapsed=Stopwatch.StartNew();var remaining=command.DeadlineUtc-now;
        Prune(state,now);
        // Checked again because Prune can raise the floor; for example, pruning an entry issued at
        // 1000 ms sets the floor to 1000, so a command stamped 900 ms is now refused.
        if(milliseconds<=state.RejectBeforeMilliseconds)return new(TunnelConfigurationStoreStatus.Unknown);
        // Besides the entry cap, a managed command is refused while another entry for the same
        // tunnel is still unfinished: Intent, Prepared or Unknown, or Stored with a phase that is
        // not yet terminal.
        if(state.Entries.Count>=MaximumEntries||(managed&&state.Entries.Any(x=>x.Application?.TunnelId==command.TunnelId&&(x.Status is"Intent"or"Prepared"or"Unknown"||x.Status=="Stored"&&x.Application!.Phase is not("Failed"or"Applied"or"RetiredUnknown")))))return new(TunnelConfigurationStoreStatus.Rejected);
        var entry=new Entry{AgentIdentity=command.AgentIdentity,CommandId=command.CommandId,Digest=digest,IssuedMilliseconds=milliseconds,DeadlineMilliseconds=command.DeadlineUtc.ToUnixTimeMilliseconds(),Status="Intent",Application=managed?new Application{TunnelId=command.TunnelId,LicenseId=command.LicenseId,OriginalSessionId=binding!.SessionId,Phase="Requested"}:null};
        // The intent is written before the store is touched, so an interruption after this point
        // always leaves a record that blocks reapplying the same command.
        state.Entries.Add(entry);Write(state);_checkpoint?.Invoke("after-intent");
        // The pre-change snapshot is best-effort; if it cannot be read, the committed callback is
        // skipped.
        TunnelConfigurationSnapshot? before=null;if(committed is not null)try{before=_store.LoadManagedRawSnapshot();}catch{}
        // Passed into the store so it can abandon the change once the skew window, the deadline or
        // the monotonic budget runs out.
        Func<bool> stillValid=()=>{var current=_clock();return RemoteConfigurationTiming.IssuedWithinClockSkew(command.IssuedAtUtc,current)&&current<command.DeadlineUtc&&elapsed.Elapsed<remaining;};
        // A protocol mismatch with the authenticated session is rejected without calling the
        // store, yet it is still recorded as a terminal Rejected entry below.
        TunnelConfigurationStoreResult result=binding?.AuthenticatedProtocol is {} protocol&&command.Request.Protocol!=protocol
            ?new(TunnelConfigurationStoreStatus.Rejected){RejectionReason=TunnelConfigurationRejectionReason.UnsupportedProtocol}
            :!stillValid()?new(TunnelConfigurationStoreStatus.Unknown)
            :_store.ApplyRemoteUnderLease(command.TunnelId,command.Request,stillValid,proof=>{entry.Status="Prepared";entry.Proof=proof;Write(state);_checkpoint?.Invoke("after-prepared");});
        _checkpoint?.Invoke("after-config-result");
        // The status string is the enum name, so later switches match "Stored", "Conflict" and
        // "Rejected"; reasons are kept only for managed entries, which is where receipts report
        // them.
        entry.Status=result.Status.ToString();entry.Revision=result.Revision;entry.ConflictReason=managed?result.ConflictReason:null;entry.RejectionReason=managed?result.RejectionReason:null;Write(state);_checkpoint?.Invoke("after-terminal");
        if(result.Status==TunnelConfigurationStoreStatus.Stored&&committed is not null&&before is not null){
            // The callback fires only if the snapshot re-read after commit has native identity and
            // the revision just stored; its exceptions never change the returned result.
            try{var committedSnapshot=_store.LoadManagedRawSnapshot();if(committedSnapshot.NativeIdentity&&committedSnapshot.Revision==result.Revision)committed(before,committedSnapshot,command.TunnelId);}catch{}
        }
        return result;
    }
    internal void RecoverPendingManagedStorage(Guid tunnelId,string launchRevision)
    {
        try
        {
            if(!Directory.Exists(_directory))return;
            var probe=Load(false);
            // An unlocked probe skips taking the lease unless exactly one pending entry exists for
            // this tunnel in a journal version of 3 to 5.
            if(probe.Version is<3 or>5||probe.Entries.Count(x=>Pending(x,tunnelId))!=1)return;
            _store.WithRemoteLease(()=>
            {
                // Read again under the lease, because the journal can change between the probe and
                // acquiring it.
                var preflight=Load(false);
                var pending=preflight.Entries.Where(x=>Pending(x,tunnelId)).ToArray();
                if(preflight.Version is<3 or>5||pending.Length!=1)return new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Unknown);
                var entry=pending[0];
                var result=_store.RecoverRemoteCommit(entry.Proof);
                // The entry is marked Stored only when the recovered revision is the one the
                // process launched with; otherwise it stays pending and keeps blocking new managed
                // work for the tunnel.
                if(result.Status==TunnelConfigurationStoreStatus.Stored&&result.Revision==launchRevision)
                {
                    entry.Status="Stored";entry.Revision=result.Revision;Write(preflight);
                }
                return result;
            });
        }
        catch
        {
            // The durable singleton stays pending and fails closed for subsequent work.
        }
    }
    internal ManagedConfigurationReceipt LookupManaged(Guid slotId,Guid licenseId,Guid tunnelId,Guid originalCommandId)
    {
        try
        {
            // Invalid ids give the same "unknown" receipt as a missing entry, so callers cannot
            // tell the two apart.
            if(slotId==Guid.Empty||licenseId==Guid.Empty||tunnelId==Guid.Empty||!Timestamp(originalCommandId,out _))
                return new("unknown",null,"outcome_unknown");
            // Read without taking the lease; the entry must match slot, command, license and
            // tunnel all at once.
            var entry=Load(false).Entries.SingleOrDefault(x=>x.AgentIdentity==slotId&&x.CommandId==originalCommandId&&x.Application is{} app&&app.LicenseId==licenseId&&app.TunnelId==tunnelId);
            return entry is null?new("unknown",null,"outcome_unknown"):Receipt(entry);
        }
        catch{return new("unknown",null,"outcome_unknown");}
    }
    internal ManagedConfigurationReceipt ReadManaged(RemoteConfigurationCommand command)
    {
        try
        {
            ManagedConfigurationReceipt? receipt=null;
            // The lease is taken only for a consistent read; the lambda's own result is a
            // placeholder and the receipt is captured through the closure.
            _store.WithRemoteLease(()=>{var entry=Find(Load(true),command);if(entry is not null)receipt=Receipt(entry);return new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Unknown);});
            return receipt??new ManagedConfigurationReceipt("unknown",null);
        }
        catch{return new ManagedConfigurationReceipt("unknown",null);}
    }
    internal bool ArmReconnect(RemoteConfigurationCommand command,string revision,Guid processId,Guid fromRunId)
    {
        try
        {
            bool armed=false;
            _store.WithRemoteLease(()=>{
            var state=Load(true);var entry=Find(state,command);var snapshot=_store.LoadManagedRawSnapshot();
            // Arming requires a Stored entry still in the Requested phase whose revision matches
            // both the caller's revision and the live snapshot, plus non-empty process and run
            // ids.
            if(entry?.Status!="Stored"||entry.Revision!=revision||entry.Application is not{Phase:"Requested"}app||!snapshot.NativeIdentity||snapshot.Revision!=revision||processId==Guid.Empty||fromRunId==Guid.Empty)return new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Unknown);
            // The armed flag is set only after Write returns, so a failed write reports false.
            app.Phase="Reconnecting";app.ProcessId=processId;app.FromRunId=fromRunId;_checkpoint?.Invoke("before-arm");Write(state);_checkpoint?.Invoke("after-arm");armed=true;
            return new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Stored,revision);
            });
            return armed;
        }
        catch{return false;}
    }
    internal void ObserveReplacement(RemoteConfigurationCommand command,Guid processId,Guid fromRunId,TunnelWorkReplacementOutcome outcome,Guid? newRunId)
    {
        try
        {
            _store.WithRemoteLease(()=>{
            var state=Load(true);var entry=Find(state,command);var application=entry?.Application;
            if(application is not{Phase:"Reconnecting"}||application.ProcessId!=processId||application.FromRunId!=fromRunId)return new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Unknown);
            // Resumed with a non-empty new run records ToRunId and keeps Reconnecting; Busy or
            // Failed ends as "Failed"; any other outcome, or a resume without a run id, ends as
            // "Unknown".
            if(outcome==TunnelWorkReplacementOutcome.Resumed&&newRunId is{} id&&id!=Guid.Empty){application.ToRunId=id;}else{application.Phase=outcome is TunnelWorkReplacementOutcome.Busy or TunnelWorkReplacementOutcome.Failed?"Failed":"Unknown";application.ToRunId=null;}
            Write(state);return new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Stored,entry!.Revision);
            });
        }catch{}
    }
    internal bool TryObserveForwarding(ManagedForwardingReady ready,Func<TunnelConfigurationSnapshot,bool> validateCurrent)
    {
        try{if(!Directory.Exists(_directory))return false;bool applied=false;_store.WithRemoteLease(()=>{
            // Exactly one Stored, Reconnecting entry must match the client, revision, license,
            // tunnel and host process; zero or several matches leave the journal untouched.
            var state=Load(false);Entry[] matches=state.Entries.Where(x=>x.Status=="Stored"&&x.AgentIdentity==ready.ClientInstanceId&&x.Revision==ready.Revision&&x.Application is{Phase:"Reconnecting"}a&&a.LicenseId==ready.LicenseId&&a.TunnelId==ready.TunnelId&&a.ProcessId==ready.HostInstanceId).ToArray();
            if(matches.Length!=1)return new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Unknown);
            var entry=matches[0];var app=entry.Application!;var snapshot=_store.LoadManagedRawSnapshot();
            // Both evidences are accepted in the same durable critical section.
            if(!snapshot.NativeIdentity||!validateCurrent(snapshot)||app.ToRunId!=ready.RunId||app.FromRunId==ready.RunId||ready.AttemptId==Guid.Empty||ready.SessionId==Guid.Empty||ready.RunId==Guid.Empty||ready.HostInstanceId==Guid.Empty||!Text(ready.PersistedRevision??ready.Revision))return new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Unknown);
            // The witness records runtime, observed and accepted persisted revisions together, and
            // the version rises to at least 4 because a forwarding witness is now present.
            app.Forwarding=new ForwardingWitness{HostInstanceId=ready.HostInstanceId,RunId=ready.RunId,AttemptId=ready.AttemptId,SessionId=ready.SessionId,RuntimeRevision=ready.Revision,ObservedPersistedRevision=ready.PersistedRevision??ready.Revision,AcceptedPersistedRevision=snapshot.Revision};app.Phase="Applied";state.Version=Math.Max(state.Version,4);_checkpoint?.Invoke("before-forwarding-proof");Write(state);_checkpoint?.Invoke("after-forwarding-proof");applied=true;
            return new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Stored,entry.Revision);});return applied;
        }catch{return false;}
    }
    internal bool ObserveRetirement(RemoteConfigurationCommand command,Guid hostInstanceId,TunnelWorkRetirement retirement)
    {
        try
        {
            if(!Directory.Exists(_directory))return false;
            bool retired=false;
            _store.WithRemoteLease(()=>{
                var state=Load(false);var entry=Find(state,command);var app=entry?.Application;
                // Retirement must come from the armed host, name this command as its operation,
                // and carry the same from and to runs as the entry, with distinct runs and the
                // entry's revision.
                if(entry?.Status!="Stored"||app is not{Phase:"Reconnecting"}||hostInstanceId==Guid.Empty||app.ProcessId!=hostInstanceId||retirement.OperationId!=command.CommandId||retirement.FromRunId!=app.FromRunId||retirement.ToRunId!=app.ToRunId||retirement.ToRunId==Guid.Empty||retirement.ToRunId==retirement.FromRunId||retirement.TargetRevision!=entry.Revision)return new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Unknown);
                // Version becomes 5 because a retirement witness now exists; the phase stays
                // non-terminal in meaning, which is why receipts report it as unknown.
                app.Phase="RetiredUnknown";app.Retirement=new RetirementWitness{OperationId=command.CommandId,HostInstanceId=hostInstanceId,FromRunId=retirement.FromRunId,ToRunId=retirement.ToRunId,Revision=retirement.TargetRevision};state.Version=5;_checkpoint?.Invoke("before-retirement-proof");Write(state);_checkpoint?.Invoke("after-retirement-proof");retired=true;
                // Returns an Unknown store status even on success; the caller learns the outcome
                // from the retired flag.
                return new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Unknown,entry.Revision);
            });
            return retired;
        }
        catch{return false;}
    }
    /// <summary>
    /// Accepts non-blank strings of at most 256 characters with no control characters.
    /// </summary>
    private static bool Text(string? value)=>!string.IsNullOrWhiteSpace(value)&&value.Length<=256&&!value.Any(char.IsControl);
    private static Entry? Find(State state,RemoteConfigurationCommand command)
    {
        var entry=state.Entries.SingleOrDefault(x=>x.AgentIdentity==command.AgentIdentity&&x.CommandId==command.CommandId);
        // A matching id is not enough: the digest must match and, for managed entries, so must
        // tunnel and license, or null is returned.
        return entry is null||entry.Digest!=Digest(command)||(entry.Application is not null&&(entry.Application.TunnelId!=command.TunnelId||entry.Application.LicenseId!=command.LicenseId))?null:entry;
    }
    private static ManagedConfigurationReceipt Receipt(Entry entry)
    {
        // Stored entries map through their phase; conflicts split into revision and command
        // conflicts; unsupported protocol has its own reason; every other rejection reads as
        // invalid configuration.
        var result=entry.Status switch
        {
            "Stored"=>Phase(entry.Revision,entry.Application?.Phase),
            "Rejected" or "Conflict" when entry.Status=="Conflict"=>new("rejected",null,entry.ConflictReason==TunnelConfigurationConflictReason.Revision?"revision_conflict":"command_conflict"),
            "Rejected" when entry.RejectionReason==TunnelConfigurationRejectionReason.UnsupportedProtocol=>new("rejected",null,"unsupported_protocol"),
            "Rejected" or "Conflict"=>new("rejected",null,"invalid_configuration"),
            _=>new("unknown",null,"outcome_unknown")
        };
        static ManagedConfigurationReceipt Phase(string? revision,string? phase)=>phase switch
        {
            "Applied"=>new("applied",revision),
            "Reconnecting"=>new("reconnecting",revision),
            "Failed"=>new("failed",revision,"reconnect_failed"),
            "Unknown" or "RetiredUnknown"=>new("unknown",revision,"outcome_unknown"),
            _=>new("stored",revision)
        };
        // Every receipt carries the command id, the original session and the digest, so a caller
        // can check it describes the command it asked about.
        return result with{OriginalCommandId=entry.CommandId,OriginalSessionId=entry.Application?.OriginalSessionId,CommandDigest=entry.Digest};
    }
    private void Prune(State state,DateTimeOffset now)
    {
        // Only settled entries are removed: Stored with no application or a terminal phase, or
        // Conflict and Rejected; with seven days' retention, an entry whose deadline was T goes
        // once now exceeds T plus seven days.
        var old=state.Entries.Where(x=>x.Status is"Stored"or"Conflict"or"Rejected"&&(x.Application is null||x.Application.Phase is"Failed"or"Applied"or"RetiredUnknown"||x.Status is"Rejected"or"Conflict")&&now.ToUnixTimeMilliseconds()>x.DeadlineMilliseconds+_retention.TotalMilliseconds).ToArray();
        if(old.Length==0)return;
        // The floor becomes the newest issue time among removed entries, so none of them can be
        // replayed as new.
        state.RejectBeforeMilliseconds=Math.Max(state.RejectBeforeMilliseconds,old.Max(x=>x.IssuedMilliseconds));
        // The raised floor is written before the entries are dropped, so an interruption between
        // the two writes never leaves removed commands without floor cover.
        Write(state);_checkpoint?.Invoke("after-floor");foreach(var entry in old)state.Entries.Remove(entry);
        Write(state);_checkpoint?.Invoke("after-prune");
    }
    /// <summary>
    /// Maps the recorded status back to a store result for replay; Intent, Prepared and Unknown all
    /// come back as Unknown.
    /// </summary>
    private static TunnelConfigurationStoreResult Result(Entry entry)=>entry.Status switch
    {
        "Stored"=>new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Stored,entry.Revision),
        "Conflict"=>new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Conflict){ConflictReason=entry.ConflictReason},
        "Rejected"=>new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Rejected){RejectionReason=entry.RejectionReason},
        _=>new TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus.Unknown)
    };
    private void CheckDirectory()
    {
        var info=new DirectoryInfo(_directory);
        // The directory must be a real directory with owner-only 0700 mode that holds nothing but
        // the state file; a leftover temporary file from an interrupted write also makes this
        // throw.
        if(info.LinkTarget is not null||File.GetUnixFileMode(_directory)!=(UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute)||Directory.EnumerateFileSystemEntries(_directory).Any(x=>x!=_state))throw new IOException("Journal requires manual review.");
        if(new FileInfo(_state).LinkTarget is not null)throw new IOException("Linked journal refused.");
    }
    private void Write(State state)
    {
        // Write admission is checked both before the temporary file is created and again just
        // before the rename.
        _store.Policy.EnsureWriteAdmission();
        CheckDirectory();
        // The version never decreases: it is at least 3 once any managed entry exists, otherwise
        // at least 2.
        state.Version=Math.Max(state.Version,state.Entries.Any(x=>x.Application is not null)?3:2);
        var buffer=JsonSerializer.SerializeToUtf8Bytes(state,Json);
        if(buffer.Length>MaximumBytes)throw new IOException("Journal capacity reached.");
        var temporary=Path.Combine(_directory,"state.tmp-"+Guid.NewGuid().ToString("N"));
        // The temporary file is created new with owner-only read/write mode and flushed through to
        // disk before it is renamed over the state file; a write that fails or is refused before the
        // rename deletes it, so it does not block every later write at the directory check.
        try{
            using(var stream=new FileStream(temporary,new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,Share=FileShare.None,UnixCreateMode=UnixFileMode.UserRead|UnixFileMode.UserWrite})){stream.Write(buffer);stream.Flush(true);}
            // The rename replaces the state file in one step, so readers see either the old journal
            // or the new one.
            _store.Policy.EnsureWriteAdmission();File.Move(temporary,_state,true);
        }catch{try{File.Delete(temporary);}catch{}throw;}
    }
    /// <summary>
    /// Reads the journal. A missing directory reads as an empty journal, or is first created
    /// owner-only when <paramref name="create"/> is set (the write paths, under the lease).
    /// </summary>
    private State Load(bool create)
    {
        if(!Directory.Exists(_directory)){
            if(!create)return new State();
            _store.Policy.EnsureWriteAdmission();
            Directory.CreateDirectory(_directory,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
        }
        CheckDirectory();
        if(!File.Exists(_state))return new State();
        var buffer=File.ReadAllBytes(_state);
        if(buffer.Length>MaximumBytes)throw new IOException("Journal capacity reached.");
        using(var document=JsonDocument.Parse(buffer))RejectDuplicates(document.RootElement);
        var state=JsonSerializer.Deserialize<State>(buffer,Json)??throw new IOException("Journal requires manual review.");
        if(state.Version is<2 or>5)throw new IOException("Unsupported journal version.");
        return state;
    }
    private static void RejectDuplicates(JsonElement node)
    {
        // Duplicate property names are rejected at every nesting depth, compared ordinally, so an
        // ambiguous file raises an error instead of one value silently winning.
        if(node.ValueKind==JsonValueKind.Object){var names=new HashSet<string>(StringComparer.Ordinal);foreach(var property in node.EnumerateObject()){if(!names.Add(property.Name))throw new IOException("Duplicate journal property.");RejectDuplicates(property.Value);}}
        else if(node.ValueKind==JsonValueKind.Array)foreach(var item in node.EnumerateArray())RejectDuplicates(item);
    }
    internal static bool Timestamp(Guid id,out long milliseconds)
    {
        // Big-endian bytes: the high nibble of byte 6 must be version 7 and the top two bits of
        // byte 8 must be 10.
        var bytes=id.ToByteArray(true);milliseconds=0;
        if(bytes[6]>>4!=7 || (bytes[8]&0xc0)!=0x80)return false;
        // The first six bytes form a 48-bit big-endian millisecond count.
        for(int i=0;i<6;i++)milliseconds=(milliseconds<<8)|bytes[i];
        return true;
    }
    /// <summary>
    /// Pending means a commit was started for this tunnel, a proof exists, and reconnection has not
    /// yet been armed.
    /// </summary>
    private static bool Pending(Entry entry,Guid target)=>entry.Application is{Phase:"Requested",TunnelId:var id} && id==target && entry.Status is"Prepared"or"Unknown" && entry.Proof is not null;
    private sealed class State
    {
        /// <summary>
        /// RejectBeforeMilliseconds is the replay floor raised by Prune; new commands at or below
        /// it are refused.
        /// </summary>
        [JsonRequired]public int Version{get;set;}=2;[JsonRequired]public long RejectBeforeMilliseconds{get;set;}
        [JsonRequired]public List<Entry> Entries{get;set;}=new();
    }
    private sealed class Application
    {
        [JsonRequired]public Guid TunnelId{get;set;}[JsonRequired]public Guid LicenseId{get;set;}
        [JsonRequired]public Guid OriginalSessionId{get;set;}
        /// <summary>
        /// ProcessId and FromRunId are set by ArmReconnect; ToRunId is set by ObserveReplacement
        /// when the work resumes.
        /// </summary>
        [JsonRequired]public string Phase{get;set;}="Requested";public Guid? ProcessId{get;set;}public Guid? FromRunId{get;set;}public Guid? ToRunId{get;set;}
        [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public RetirementWitness? Retirement{get;set;}[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public ForwardingWitness? Forwarding{get;set;}
    }
    private sealed class RetirementWitness
    {
        [JsonRequired]public Guid OperationId{get;set;}
        [JsonRequired]public Guid HostInstanceId{get;set;}
        [JsonRequired]public Guid FromRunId{get;set;}
        [JsonRequired]public Guid ToRunId{get;set;}
        [JsonRequired]public string Revision{get;set;}="";
        /// <summary>
        /// Holds only when every id is non-empty and matches the application, the runs differ, and
        /// the revision is valid text equal to the given one.
        /// </summary>
        internal bool Valid(Application app,Guid commandId,string? revision)=>OperationId==commandId&&HostInstanceId!=Guid.Empty&&HostInstanceId==app.ProcessId&&FromRunId!=Guid.Empty&&FromRunId==app.FromRunId&&ToRunId!=Guid.Empty&&ToRunId==app.ToRunId&&ToRunId!=FromRunId&&Text(Revision)&&Revision==revision;
    }
    private sealed class ForwardingWitness
    {
        [JsonRequired]public Guid HostInstanceId{get;set;}
        [JsonRequired]public Guid RunId{get;set;}
        [JsonRequired]public Guid AttemptId{get;set;}
        [JsonRequired]public Guid SessionId{get;set;}
        [JsonRequired]public string RuntimeRevision{get;set;}=""; [JsonRequired]public string ObservedPersistedRevision{get;set;}=""; [JsonRequired]public string AcceptedPersistedRevision{get;set;}="";
        /// <summary>
        /// Requires non-empty ids matching the host process and target run, a runtime revision
        /// equal to the given one, and both persisted revisions as valid text.
        /// </summary>
        internal bool Valid(Application app,string revision)=>HostInstanceId!=Guid.Empty&&HostInstanceId==app.ProcessId&&RunId!=Guid.Empty&&RunId==app.ToRunId&&AttemptId!=Guid.Empty&&SessionId!=Guid.Empty&&Text(RuntimeRevision)&&RuntimeRevision==revision&&Text(ObservedPersistedRevision)&&Text(AcceptedPersistedRevision);
    }
    private sealed class Entry
    {
        [JsonRequired]public Guid AgentIdentity{get;set;}
        [JsonRequired]public Guid CommandId{get;set;}
        [JsonRequired]public string Digest{get;set;}="";
        [JsonRequired]public long IssuedMilliseconds{get;set;}
        [JsonRequired]public long DeadlineMilliseconds{get;set;}
        /// <summary>
        /// Holds "Intent", "Prepared" or a store status name; only Stored, Conflict and Rejected
        /// count as settled for pruning.
        /// </summary>
        [JsonRequired]public string Status{get;set;}="";
        [JsonRequired]public string? Revision{get;set;}
        /// <summary>
        /// The commit proof is written once the store prepares the change, and lets an interrupted
        /// commit be finished later.
        /// </summary>
        [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public TunnelConfigurationCommitProof? Proof{get;set;}
        [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public TunnelConfigurationConflictReason? ConflictReason{get;set;}
        [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public TunnelConfigurationRejectionReason? RejectionReason{get;set;}
        [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public Application? Application{get;set;}
    }
}
