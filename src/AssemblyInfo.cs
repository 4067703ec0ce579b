using System.Resources;
using Vallarex.Arca.PercEng;
using Vallarex.Arca.BLS;

[assembly: AssemblySqlClrSafe(true)]
