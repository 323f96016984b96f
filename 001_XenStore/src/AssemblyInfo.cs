using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using XenTools;

[assembly: AssemblyTitle(XenVersions.XenStoreDesc)]
[assembly: AssemblyDescription(XenVersions.XenStoreDesc)]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany(XenVersions.Manufacturer)]
[assembly: AssemblyProduct(XenVersions.Product)]
[assembly: AssemblyCopyright(XenVersions.Copyright)]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("B032B4EC-E40F-4D05-885E-98711C6C70D8")]

[assembly: AssemblyVersion(XenVersions.Version)]
