/*
 * Holds one registry pair: id, name, two sides as element code plus aspect, and a result text.
 */
namespace zenroZo.Codes
{
    /// <summary>Пара взаимодействующих кодов из реестра.</summary>
    internal sealed class CodePairDef
    {
        public string Id = "";
        public string Name = "";
        public string ACode = "";
        public string AAspect = "";
        public string BCode = "";
        public string BAspect = "";
        public string Result = "";
    }
}
