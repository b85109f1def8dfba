/*
 * Describes and guards one ECU run. ProfileChoice lists the selectable profiles by family, module
 * and variant and derives their id, protocol, flash method and advisories. DriverCatalog reads an
 * API list from a configuration file in the Windows folder and loads each API's devices through
 * RP121032. RunSelection joins a profile, a driver and run options into a connection key and a
 * ProfilePlan from KnownPlans. SessionGate is a state machine the caller drives around each
 * operation: a query binds an identity key, and flash, recovery and backup may begin only when its
 * flags, key and confirmations line up, with a failed flash blocking everything until Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pro_tuning;
using pro_tuning.rp1210;
using MelviRo.Standalone;
using MelviRo.Standalone.Preflight;

namespace MelviRo.Standalone
{
    /// <summary>
    /// Families are compared as strings: BY is the family MakePlan sends to ForPaccar, Bz the one
    /// sent to ForDetroit, and ba the one sent to ForMaxx. WithLegacy builds a new instance instead
    /// of changing this one.
    /// </summary>
    public sealed class ProfileChoice
    {
        public string Family { get; set; }
        public string Name { get; set; }
        public string Module { get; set; }
        public string PaccarVariant { get; set; }
        public bool UsesMaxxforceMtLegacy { get; set; }
        public bool IsAcm { get; set; }
        public Nullable<bool> DetroitLegacyOverride { get; set; }
        /// <summary>
        /// Legacy can be switched in three cases: a BY profile with variant By or BZ, a Bz ACM
        /// profile on module bA, or a ba profile on module bB. For example, the bN BY profile and
        /// every non-ACM Bz profile cannot switch.
        /// </summary>
        public bool CanUseLegacy
        {
            get
            {
                return (Family == Resources.UiText.BY() && (PaccarVariant == Resources.UiText.By() || PaccarVariant == Resources.UiText.BZ()))
                    || (Family == Resources.UiText.Bz() && IsAcm && Module == Resources.UiText.bA())
                    || (Family == Resources.UiText.ba() && Module == Resources.UiText.bB());
            }
        }
        /// <summary>
        /// Switching off is allowed for any profile; switching on throws unless CanUseLegacy holds.
        /// For BY the variant toggles between BZ (on) and By (off). For ba, UsesMaxxforceMtLegacy
        /// follows the flag. For Bz an explicit override is stored, and other families get null.
        /// </summary>
        public ProfileChoice WithLegacy(bool enabled)
        {
            if (enabled && !CanUseLegacy)
            {
                throw new InvalidOperationException(Resources.UiText.bb());
            }
            return new ProfileChoice
            {
                Family = Family,
                Name = Name,
                Module = Module,
                IsAcm = IsAcm,
                PaccarVariant = Family == Resources.UiText.BY() && CanUseLegacy
                    ? (enabled ? Resources.UiText.BZ() : Resources.UiText.By())
                    : PaccarVariant,
                UsesMaxxforceMtLegacy = Family == Resources.UiText.ba() && enabled,
                DetroitLegacyOverride = Family == Resources.UiText.Bz() ? (Nullable<bool>)enabled : null
            };
        }
        /// <summary>
        /// With no override set, a Bz ACM profile on bA counts as legacy, so the entry from All
        /// already runs legacy and WithLegacy(false) turns it off.
        /// </summary>
        public bool UsesDetroitMtLegacy
        {
            get
            {
                return Family == Resources.UiText.Bz() && IsAcm && Module == Resources.UiText.bA()
                    && DetroitLegacyOverride.GetValueOrDefault(true);
            }
        }
        /// <summary>
        /// True only for Bz non-ACM profiles on modules bC or bA.
        /// </summary>
        public bool ForceFull
        {
            get
            {
                return Family == Resources.UiText.Bz() && (!IsAcm && (Module == Resources.UiText.bC() || Module == Resources.UiText.bA()));
            }
        }
        /// <summary>
        /// Flashing is offered for every profile, and FlashRestriction below is always empty.
        /// </summary>
        public bool FlashEnabled { get { return true; } }
        public string FlashRestriction { get { return Resources.UiText.Empty2(); } }
        /// <summary>
        /// The first match wins: ba legacy, Bz legacy, the BZ variant, then any other ba profile.
        /// Otherwise the advisory is empty.
        /// </summary>
        public string FlashAdvisory
        {
            get
            {
                if (UsesMaxxforceMtLegacy) { return Resources.UiText.bE(); }
                if (UsesDetroitMtLegacy) { return Resources.UiText.bd(); }
                if (PaccarVariant == Resources.UiText.BZ()) { return Resources.UiText.bD(); }
                if (Family == Resources.UiText.ba()) { return Resources.UiText.bc(); }
                return Resources.UiText.Empty2();
            }
        }
        /// <summary>
        /// Null outside BY. Within BY, bf is chosen only for variant be; every other variant gets
        /// bF.
        /// </summary>
        public string BackupMethod
        {
            get
            {
                if (Family != Resources.UiText.BY()) { return null; }
                return PaccarVariant == Resources.UiText.be() ? Resources.UiText.bf() : Resources.UiText.bF();
            }
        }

        /// <summary>
        /// Family, a separator, a middle part, then a suffix when Bz legacy is active. The middle
        /// part is the module plus the suffix for ba legacy; otherwise it is the variant when set,
        /// or the ACM marker (or nothing) plus the module. ?? binds tighter than the ternary but
        /// looser than +, so a non-null variant replaces the module entirely.
        /// BeginExplicitRecoveryFlash matches keys against these ids.
        /// </summary>
        public string Id
        {
            get
            {
                return Family + Resources.UiText.bG()
                    + (UsesMaxxforceMtLegacy ? Module + Resources.UiText.bH()
                    : (PaccarVariant ?? (IsAcm ? Resources.UiText.bg() : Resources.UiText.Empty2()) + Module))
                    + (UsesDetroitMtLegacy ? Resources.UiText.bH() : Resources.UiText.Empty2());
            }
        }
        public string Protocol
        {
            get
            {
                // ba modules bB and bI use bJ, and other ba modules use bi; every other family
                // uses bh.
                if (Family == Resources.UiText.ba()) { return Module == Resources.UiText.bB() || Module == Resources.UiText.bI() ? Resources.UiText.bJ() : Resources.UiText.bi(); }
                return Resources.UiText.bh();
            }
        }
        /// <summary>Exact operation executed by the selected profile at the ECM wire boundary.</summary>
        public string FlashMethod(bool full)
        {
            // For ba and Bz only the legacy and ACM flags matter. For BY, full matters only when
            // the variant is none of BZ, be or bN; for example, the By entry from All yields EN1
            // for a full run and EN3 otherwise.
            if (Family == Resources.UiText.ba())
            {
                return UsesMaxxforceMtLegacy ? Resources.UiText.bK() : Resources.UiText.bj();
            }
            if (Family == Resources.UiText.Bz())
            {
                return UsesDetroitMtLegacy ? Resources.UiText.bl()
                    : (IsAcm ? Resources.UiText.bL() : Resources.UiText.bk());
            }
            // PACCAR: the routes KnownPlans.ForPaccar reads.
            return PaccarVariant == Resources.UiText.BZ() ? "PM2"
                : PaccarVariant == Resources.UiText.be() ? "PM3"
                : PaccarVariant == Resources.UiText.bN() ? "PMA"
                : (full ? "EN1" : "EN3");
        }
        /// <summary>
        /// Returns only Name; Text(true) is the form that adds the protocol.
        /// </summary>
        public override string ToString() { return Name; }
        /// <summary>
        /// The text a list shows for this profile: the name, and with <paramref name="detailed"/>
        /// the protocol after it, for a list that has no room of its own to measure yet.
        /// </summary>
        public string Text(bool detailed) { return detailed && !string.IsNullOrEmpty(Protocol) ? Name + " (" + Protocol + ")" : Name; }
        /// <summary>
        /// Builds three BY entries, then a non-ACM and an ACM Bz entry for each MCM module name,
        /// then one ba entry per Maxx module name, in enum declaration order. Enum names become
        /// Name and Module, so profile ids depend on them. Each call creates new objects.
        /// </summary>
        public static List<ProfileChoice> All()
        {
            List<ProfileChoice> ketQua = new List<ProfileChoice>
            {
                new ProfileChoice { Family = Resources.UiText.BY(), Name = Resources.UiText.bP(), PaccarVariant = Resources.UiText.By() },
                new ProfileChoice { Family = Resources.UiText.BY(), Name = Resources.UiText.bp(), PaccarVariant = Resources.UiText.bN() },
                new ProfileChoice { Family = Resources.UiText.BY(), Name = Resources.UiText.bQ(), PaccarVariant = Resources.UiText.BZ() }
            };
            string[] mcm = Enum.GetNames(typeof(Vehicle_Applications.DetroitMCMModuleType));
            for (int i = 0; i < mcm.Length; i++)
            {
                ketQua.Add(new ProfileChoice { Family = Resources.UiText.Bz(), Name = Resources.UiText.bq() + mcm[i], Module = mcm[i] });
                ketQua.Add(new ProfileChoice { Family = Resources.UiText.Bz(), Name = Resources.UiText.bR() + mcm[i], Module = mcm[i], IsAcm = true });
            }
            string[] maxx = Enum.GetNames(typeof(Vehicle_Applications.MaxxModuleType));
            for (int i = 0; i < maxx.Length; i++)
            {
                ketQua.Add(new ProfileChoice { Family = Resources.UiText.ba(), Name = maxx[i], Module = maxx[i] });
            }
            return ketQua;
        }
        public static readonly string[] Models161Write = new string[] { Resources.UiText.br() };
        public static bool Uses161WriteButton(string model)
        {
            if (string.IsNullOrEmpty(model)) { return false; }
            string ma = model.TrimStart('\u0001').Trim();
            for (int i = 0; i < Models161Write.Length; i++)
            {
                if (ma.StartsWith(Models161Write[i], StringComparison.Ordinal)) { return true; }
            }
            return false;
        }
    }

    /// <summary>
    /// One device of one installed API, as produced by DriverCatalog.Discover.
    /// </summary>
    public sealed class DriverChoice
    {
        public string Api { get; set; }
        public string Vendor { get; set; }
        public string Version { get; set; }
        public DeviceInfo Device { get; set; }

        /// <summary>
        /// True when the API name equals bS or the vendor contains bs or bT, ignoring case. A null
        /// Vendor counts as empty, but Api must not be null, since Equals is called on it.
        /// </summary>
        public bool IsSimulation
        {
            get
            {
                return Api.Equals(Resources.UiText.bS(), StringComparison.OrdinalIgnoreCase)
                    || (Vendor ?? Resources.UiText.Empty2()).IndexOf(Resources.UiText.bs(), StringComparison.OrdinalIgnoreCase) >= 0
                    || (Vendor ?? Resources.UiText.Empty2()).IndexOf(Resources.UiText.bT(), StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public override string ToString()
        {
            // Reads Device without a null check, so Device must be set.
            return (IsSimulation ? Resources.UiText.bt() : Resources.UiText.Empty2()) + Vendor
                + Resources.UiText.aC() + Device.DeviceDescription + Resources.UiText.bU() + Device.DeviceId + Resources.UiText.bu();
        }

        public bool Supports(string protocol)
        {
            // Case-insensitive match against each supported protocol string of the device; false
            // when none match.
            return Device.SupportedProtocols.Any(function =>
                string.Equals(function.ProtocolString, protocol, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class DriverCatalog
    {
        /// <summary>
        /// A missing configuration file or a missing API line ends the scan with one error. Each
        /// malformed or unloadable API adds an error and is skipped, so callers get a partial list
        /// plus messages.
        /// </summary>
        public static List<DriverChoice> Discover(out List<string> errors)
        {
            errors = new List<string>();
            List<DriverChoice> ketQua = new List<DriverChoice>();
            string thuMucWindows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string taiLieuApi = System.IO.Path.Combine(thuMucWindows, Resources.UiText.bV());
            if (!System.IO.File.Exists(taiLieuApi))
            {
                errors.Add(Resources.UiText.bv());
                return ketQua;
            }
            // Uses the first trimmed line that starts with the key text, ignoring case.
            var dongCauHinh = System.IO.File.ReadLines(taiLieuApi)
                .Select(line => line.Trim())
                .FirstOrDefault(line => line.StartsWith(Resources.UiText.BGs(), StringComparison.OrdinalIgnoreCase));
            if (dongCauHinh == null)
            {
                errors.Add(Resources.UiText.bW());
                return ketQua;
            }
            // IndexOf returns -1 when there is no '=', and Substring(0) then keeps the whole line.
            foreach (string rawApi in dongCauHinh.Substring(dongCauHinh.IndexOf('=') + 1).Split(','))
            {
                string api = rawApi.Trim();
                // Each comma-separated name must match the pattern before it is combined with the
                // Windows folder into a parameter file path.
                if (!System.Text.RegularExpressions.Regex.IsMatch(api, Resources.UiText.bw()))
                {
                    errors.Add(Resources.UiText.bX());
                    continue;
                }
                try
                {
                    RP1210BDriverInfo parameters = RP121032.LoadDeviceParameters(System.IO.Path.Combine(
                        thuMucWindows, api + Resources.UiText.bx()));
                    // Each device of a loaded API becomes its own DriverChoice, sharing that API's
                    // vendor and version.
                    foreach (DeviceInfo device in parameters.RP1210Devices)
                    {
                        ketQua.Add(new DriverChoice
                        {
                            Api = api,
                            Vendor = parameters.VendorName,
                            Version = parameters.DriverVersion,
                            Device = device
                        });
                    }
                }
                catch (Exception error)
                {
                    // A load failure is recorded under the API name, and the remaining APIs are
                    // still tried.
                    errors.Add(api + Resources.UiText.bY() + error.Message);
                }
            }
            // The simulated device is deliberately last.
            return ketQua
                .OrderBy(choice => choice.IsSimulation ? 2 : choice.Api.StartsWith(Resources.UiText.Jx(), StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(choice => choice.Vendor)
                .ThenBy(choice => choice.Device.DeviceId)
                .ToList();
        }
    }

    /// <summary>
    /// Profile and Driver, including Driver.Device, must be set before ConnectionKey or MakePlan is
    /// read.
    /// </summary>
    public sealed class RunSelection
    {
        public ProfileChoice Profile { get; set; }
        public DriverChoice Driver { get; set; }
        public bool Full { get; set; }
        public bool Can500 { get; set; }
        /// <summary>
        /// Start and End reach only the BY plan in MakePlan; the Bz and ba plans do not receive
        /// them.
        /// </summary>
        public uint Start { get; set; }
        public uint End { get; set; }
        public string File { get; set; }
        public string Password { get; set; }
        public string SessionRoot { get; set; }
        public bool PauseMcmDuringAcm { get; set; }
        /// <summary>Identity of the physical connection, independent of UI object references.</summary>
        public string ConnectionKey
        {
            get
            {
                // Profile id, API name, device id and Can500 ("True" or "False"), joined by the ah
                // separator. This is the id-plus-separator prefix that BeginExplicitRecoveryFlash
                // checks for.
                return Profile.Id + Resources.UiText.ah() + Driver.Api + Resources.UiText.ah() + Driver.Device.DeviceId
                    + Resources.UiText.ah() + Can500;
            }
        }
        public ProfilePlan MakePlan()
        {
            if (Profile.Family == Resources.UiText.BY())
            {
                // The route comes from FlashMethod(Full), so for the By variant, Full picks EN1 or
                // EN3.
                return KnownPlans.ForPaccar(Profile.FlashMethod(Full), Full, Start, End);
            }
            if (Profile.Family == Resources.UiText.Bz())
            {
                // ForDetroit does not receive the legacy choice, so the plan is rebuilt with
                // Profile.Id, which carries the legacy suffix, and keeps every other part.
                ProfilePlan detroit = KnownPlans.ForDetroit(Profile.Module, Profile.IsAcm, Full);
                return new ProfilePlan(Profile.Id, detroit.Mode, detroit.Ranges,
                    detroit.MappingEvidence, detroit.AllowZip,
                    detroit.RequiredResources, detroit.FormatDescription);
            }
            // The plain ba plan is returned unchanged. For the legacy profile, the id, mapping
            // evidence and format description are replaced.
            ProfilePlan maxx = KnownPlans.ForMaxx(Profile.Module, Full);
            return Profile.UsesMaxxforceMtLegacy
                ? new ProfilePlan(Profile.Id, maxx.Mode, maxx.Ranges,
                    Resources.UiText.by(), maxx.AllowZip, maxx.RequiredResources, Resources.UiText.bZ())
                : maxx;
        }
    }

    /// <summary>
    /// States: querying (Busy), identified (QuerySucceeded), boot detected, an operation in
    /// progress (Busy), and RecoveryRequired after a failed flash. RecoveryRequired blocks every
    /// Begin method and MarkBoot until Reset.
    /// </summary>
    public sealed class SessionGate
    {
        public bool Busy { get; private set; }
        public bool QuerySucceeded { get; private set; }
        public bool BootDetected { get; private set; }
        /// <summary>True after a flash that did not succeed.</summary>
        public bool RecoveryRequired { get; private set; }
        /// <summary>User instruction after an unidentified but potentially recoverable interruption.</summary>
        public const string PaccarRetryInstructions = "Keep the ECM power stable. Click Disconnect, then Identify ECM again. If the ECM returns a valid identity, check the correct file and retry normal programming. Identification alone does not confirm that the engine can start. If identity cannot be verified, assess the explicit recovery route for the correct ECM. Recovery is not selected automatically.";
        /// <summary>
        /// The key bound by the last query, or by an unidentified or explicit recovery flash; later
        /// operations must pass the same key. Null means no identity is bound.
        /// </summary>
        private string identityKey;

        public void BeginQuery(string key)
        {
            // A query cannot overlap another operation. It discards earlier identification and
            // binds the new key before any result is known.
            if (Busy || RecoveryRequired) { throw new InvalidOperationException(Resources.UiText.bz()); }
            Busy = true;
            QuerySucceeded = false;
            BootDetected = false;
            identityKey = key;
        }
        /// <summary>
        /// A query succeeds only when the result carries the identity marker expected for the selected family.
        /// </summary>
        public void FinishQuery(string key, string family, string result, bool hasClient)
        {
            // Busy is cleared before validation, so a rejected result still frees the gate.
            Busy = false;
            BootDetected = false;
            // A result for a different key than the pending query is rejected. Each family check
            // applies only to its own family: ba needs a CA prefix, BY a trimmed ending of Ca, and
            // Bz a CB or Cb prefix. Any other family passes on a non-blank result alone.
            bool validIdentity = hasClient
                && key == identityKey
                && !string.IsNullOrWhiteSpace(result)
                && (family != Resources.UiText.ba() || (result != null && result.StartsWith(Resources.UiText.CA(), StringComparison.Ordinal)))
                && (family != Resources.UiText.BY() || (result != null && result.TrimEnd().EndsWith(Resources.UiText.Ca(), StringComparison.Ordinal)))
                && (family != Resources.UiText.Bz() || (result != null && (result.StartsWith(Resources.UiText.CB(), StringComparison.Ordinal)
                    || result.StartsWith(Resources.UiText.Cb(), StringComparison.Ordinal))));
            QuerySucceeded = validIdentity;
            if (!validIdentity)
            {
                throw new InvalidOperationException(Resources.UiText.CC() + (result ?? Resources.UiText.Cc()));
            }
        }
        /// <summary>
        /// The ECU failed identification after a valid boot request. The link is known, but the requested
        /// wire operation still has not occurred.
        /// </summary>
        public void MarkBoot(string key)
        {
            // Needs the key of the pending query. BootDetected then stands in for a successful
            // query on the recovery routes.
            if (RecoveryRequired) { throw new InvalidOperationException(Resources.UiText.CD()); }
            if (key != identityKey) { throw new InvalidOperationException(Resources.UiText.Cd()); }
            Busy = false;
            QuerySucceeded = false;
            BootDetected = true;
        }
        /// <summary>
        /// Clear all capabilities immediately so a lost connection cannot keep Write accidentally enabled.
        /// </summary>
        public void FailQuery()
        {
            // Unlike CancelFlashBeforeEngine, this also forgets identityKey, so only a new query
            // or the fresh and unidentified recovery routes can follow.
            Busy = false;
            QuerySucceeded = false;
            BootDetected = false;
            identityKey = null;
        }
        /// <summary>
        /// The exact user confirmation is required immediately before Write can start.
        /// A query signature alone is deliberately insufficient authority to change an ECU.
        /// </summary>
        public void BeginFlash(string key, bool snapshotValid, bool confirmed)
        {
            // The flash uses up the identification: QuerySucceeded is cleared, so every flash
            // needs a new successful query.
            if (Busy || RecoveryRequired || !QuerySucceeded || key != identityKey || !snapshotValid || !confirmed)
            {
                throw new InvalidOperationException(Resources.UiText.CE());
            }
            Busy = true;
            QuerySucceeded = false;
        }
        public void BeginRecoveryFlash(string key, bool snapshotValid, bool confirmed, bool recoveryConfirmed)
        {
            // Requires BootDetected from MarkBoot rather than a successful query, plus the extra
            // recovery confirmation.
            if (Busy || RecoveryRequired || !BootDetected || key != identityKey || !snapshotValid || !confirmed || !recoveryConfirmed)
            {
                throw new InvalidOperationException(Resources.UiText.Ce());
            }
            Busy = true;
            BootDetected = false;
        }
        public void BeginEdc17RecoveryFlash(string key, bool snapshotValid, bool confirmed, bool recoveryConfirmed, bool full)
        {
            // The route must start with CF or Cf (ordinal). Either a successful query or a
            // detected boot is accepted, and the run must be full.
            bool edc17 = key != null && (key.StartsWith(Resources.UiText.CF(), StringComparison.Ordinal)
                || key.StartsWith(Resources.UiText.Cf(), StringComparison.Ordinal));
            if (Busy || RecoveryRequired
                || ((!QuerySucceeded && !BootDetected) || key != identityKey
                    || !edc17 || !snapshotValid || !confirmed || !recoveryConfirmed || !full))
            {
                throw new InvalidOperationException(Resources.UiText.CG());
            }
            Busy = true; QuerySucceeded = false; BootDetected = false;
        }
        /// <summary>
        /// Recovery flash without any identity; allowed only for an EDC17 route with a valid full snapshot.
        /// </summary>
        public void BeginUnidentifiedEdc17RecoveryFlash(string key, bool snapshotValid, bool confirmed,
            bool recoveryConfirmed, bool full)
        {
            bool edc17 = key != null && (key.StartsWith(Resources.UiText.CF(), StringComparison.Ordinal)
                || key.StartsWith(Resources.UiText.Cf(), StringComparison.Ordinal));
            // Allowed only from a clean gate with no bound key, no query result and no boot. The
            // given key is then bound so that later checks refer to it.
            if (Busy || RecoveryRequired || identityKey != null || QuerySucceeded || BootDetected
                || !edc17 || !snapshotValid || !confirmed || !recoveryConfirmed || !full)
            {
                throw new InvalidOperationException(Resources.UiText.Cg());
            }
            identityKey = key;
            Busy = true;
        }
        /// <summary>
        /// Recovery flash on a route that belongs to a known profile. Requires a valid full snapshot and
        /// explicit confirmations; a fresh start requires that no identity exists yet.
        /// </summary>
        public void BeginExplicitRecoveryFlash(string key, bool snapshotValid, bool confirmed,
            bool recoveryConfirmed, bool full, bool fresh)
        {
            // Collects every listed profile id, both legacy forms included where CanUseLegacy
            // holds (so WithLegacy(true) cannot throw), and accepts a key that starts with one of
            // them followed by the ah separator. A bare id without the separator fails.
            bool selectedRoute = key != null && ProfileChoice.All().SelectMany(p =>
                !p.CanUseLegacy ? new string[] { p.Id } :
                new[] { p.Id, p.WithLegacy(false).Id, p.WithLegacy(true).Id })
                .Any(id => key.StartsWith(id + Resources.UiText.ah(), StringComparison.Ordinal));
            // A fresh start needs no bound key and no query or boot state; otherwise the key must
            // equal the bound one and a query or boot must have succeeded.
            bool freshAllowed = fresh ? identityKey == null && !QuerySucceeded && !BootDetected
                : (key == identityKey && (QuerySucceeded || BootDetected));
            if (Busy || RecoveryRequired || !selectedRoute || !freshAllowed
                || !snapshotValid || !confirmed || !recoveryConfirmed || !full)
            {
                throw new InvalidOperationException(Resources.UiText.CH());
            }
            identityKey = key; Busy = true; QuerySucceeded = false; BootDetected = false;
        }
        public void FinishFlash(bool succeeded)
        {
            Busy = false;
            QuerySucceeded = false;
            BootDetected = false;
            // A failure blocks every Begin method until Reset; a success clears the block.
            // identityKey is kept either way.
            RecoveryRequired = !succeeded;
        }

        /// <summary>
        /// Clear the in-flight state. No ECU identity is restored; normal/recovery selection must be made again.
        /// </summary>
        public void CancelFlashBeforeEngine()
        {
            // identityKey and RecoveryRequired are left as they were, so explicit and unidentified
            // recovery are refused until a new query or MarkBoot for that key.
            Busy = false;
            QuerySucceeded = false;
            BootDetected = false;
        }

        public void BeginBackup(string key)
        {
            // Same checks as BeginFlash without the snapshot and confirmation flags; it also uses
            // up QuerySucceeded.
            if (Busy || RecoveryRequired || !QuerySucceeded || key != identityKey) { throw new InvalidOperationException(Resources.UiText.Ch()); }
            Busy = true;
            QuerySucceeded = false;
        }
        /// <summary>
        /// Keeps identityKey, BootDetected and RecoveryRequired; a new query is needed before the
        /// next backup or flash.
        /// </summary>
        public void FinishBackup() { Busy = false; QuerySucceeded = false; }
        public void Reset()
        {
            // Apart from a successful FinishFlash, this is where RecoveryRequired is cleared; it
            // is refused while an operation is running.
            if (Busy) { throw new InvalidOperationException(Resources.UiText.CI()); }
            QuerySucceeded = false; BootDetected = false; RecoveryRequired = false; identityKey = null;
        }
    }
}
