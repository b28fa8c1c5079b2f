using System.Reflection;
using System.Runtime.InteropServices;

// アセンブリに関する一般情報は以下の属性セットをとおして制御されます。
// アセンブリに関連付けられている情報を変更するには、
// これらの属性値を変更してください。
[assembly: AssemblyTitle("emlCheckW")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("dorvanex")]
[assembly: AssemblyProduct("emlCheckW")]
[assembly: AssemblyCopyright("Copyright ©  2017 dorvanex")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// ComVisible を false に設定すると、その型はこのアセンブリ内で COM コンポーネントから 
// 参照不可能になります。COM からこのアセンブリ内の型にアクセスする場合は、
// その型の ComVisible 属性を true に設定してください。
[assembly: ComVisible(false)]

//次の GUID は、typelib を公開する場合に使われます
[assembly: Guid("afc623df-7e71-4a9d-9f40-69ca0911d192")]

// アセンブリのバージョン情報は次の 4 つの値で構成されています:
//
//      メジャー バージョン
//      マイナー バージョン 
//      ビルド番号
//      Revision
//
[assembly: AssemblyVersion("5.4.135.0")]
[assembly: AssemblyFileVersion("5.4.135.0")]
