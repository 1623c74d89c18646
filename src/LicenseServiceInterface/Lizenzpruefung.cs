using Rendazo.Kontoticker.Classes;
using Rendazo.MeinGeld.Services.LicenseAccess;

namespace Rendazo.Kontoticker.LicenseServiceInterface
{
    /// <summary>
    /// Prüft beim Lizenzdienst, ob für den Kontoticker eine gültige Produktlizenz vorliegt.
    /// </summary>
    public class Lizenzpruefung
    {
        public bool Pruefe()
        {
            return LicenseService.IsLicensed(KontotickerConstants.KontotickerProgramId);
        }
    }
}
