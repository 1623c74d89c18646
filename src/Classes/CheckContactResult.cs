/*
 * Outcome codes of a contact comparison; FirstNewer/MgContactNewer and SecondNewer/KtContactNewer
 * are aliases sharing one value each.
 */
namespace Rendazo.Kontoticker.Classes
{
    public enum CheckContactResult
    {
        Failed = -1,
        AreEqual = 0,
        FirstNewer = 1,
        MgContactNewer = 1,
        SecondNewer = 2,
        KtContactNewer = 2,
        NoMatch = 3
    }
}
