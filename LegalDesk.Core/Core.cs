/*
 * Declares the user-role, per-module access and connection-mode enumerations, plus the service
 * contract that a desk front end calls for sessions, firm setup, records, users, documents,
 * export, backup and licensing. The contract holds only signatures, so the behaviour belongs to
 * its implementations.
 */
namespace LegalDesk.Core;
/// <summary>
/// Explicit values pin each member's integer, so reordering members would not change their numbers.
/// </summary>
public enum LocalRole{Owner=0,Staff=1,Viewer=2}
/// <summary>
/// Members rise in numeric order from None at zero to Edit at three.
/// </summary>
public enum ModuleAccess{None=0,View=1,Add=2,Edit=3}
/// <summary>
/// UserAccessKind and WorkspaceAccessMode share member names and values but are distinct types, so
/// converting between them needs an explicit cast.
/// </summary>
public enum UserAccessKind{Local=0,Lan=1,Vpn=2}
public enum WorkspaceAccessMode{Local=0,Lan=1,Vpn=2}
/// <summary>
/// The contract extends IDisposable, so whoever creates an instance should dispose it when
/// finished.
/// </summary>
public interface IDeskService:IDisposable{
 Session? Current{get;}string DataDirectory{get;}bool NeedsSetup{get;}string Firm{get;}
 string DeviceCode{get;}FirmProfile Profile{get;}LicenseInfo LicenseState{get;}RegistrationView Registration{get;}
 Session? Login(string username,string password);void Logout();void Setup(string firm,string username,string password);void Setup(FirmProfile profile,string username,string password);void SetFirm(string name);void SaveProfile(FirmProfile profile);
 List<Dictionary<string,object?>> List(string module);List<Dictionary<string,object?>> Users();string[]AssigneeNames();
 void AddUser(string username,string password,LocalRole role,Dictionary<string,ModuleAccess>? permissions=null);
 Dictionary<string,ModuleAccess>GetModuleAccess(long? userId=null);void SetModuleAccess(long id,Dictionary<string,ModuleAccess> permissions);void DisableUser(long id);
 void ResetPassword(long id,string password);
 void SetUserPermissions(long id,LocalRole role,bool active,UserAccess access);UserAccess GetUserAccess(long id);
 List<Dictionary<string,object?>> AuditLog();
 long Save(string module,long? id,IReadOnlyDictionary<string,string?> input);long ConvertInquiry(long inquiryId,long expectedVersion,bool acknowledgeDuplicates);Dictionary<string,object?> Dashboard();List<DeskReminder> Reminders();
 List<Dictionary<string,object?>>Documents();long ImportDocument(long caseId,string source);string DocumentPath(long id);string CreateDocumentViewCopy(long id);
 void ExportCsv(string module,string destination);void ExportCsv(string module,string destination,IReadOnlyCollection<long> recordIds);void Backup(string destination);void Restore(string archive);void ImportLicense(string path);
 void ImportLicenseText(string text);void ConfigureRegistrationServer(string address);
 /// <summary>
 /// Each asynchronous member takes an optional CancellationToken that defaults to none.
 /// </summary>
 Task SubmitRegistrationAsync(bool consent,CancellationToken cancellation=default);
 Task<Uri>BeginYearlyPaymentAsync(CancellationToken cancellation=default);
 Task RefreshServerLicenseAsync(CancellationToken cancellation=default);
}
