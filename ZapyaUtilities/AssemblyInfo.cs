using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ZapyaTests")]
