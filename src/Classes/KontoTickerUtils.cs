/*
 * Collects static helpers for the ticker. They cover account identity strings, window visibility
 * checks, registry-based start with Windows and launching sibling executables. Instance methods
 * match accounts and bookings between two lists and apply deletions or transfer flags to an
 * IKontoTickerData store. FileCommandAccountDeactivated, for example, uses GetSameAccounts
 * followed by DeleteAccountsThatAreNotActive.
 */
using Rendazo.Banking.Adapter.Interfaces;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.LetsTrade.Constanten;
using Rendazo.MeinGeld.Services.Base;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Rendazo.Kontoticker.Classes
{
    public class KontoTickerUtils
    {
        /// <summary>
        /// Builds the identity key that CompareAccounts compares. Example: account number "12345",
        /// blz "10020030", sub-account "01", type CREDITCARD, currency "EUR" and contact "7" give
        /// "12345-10020030-01-CREDITCARD-EUR-7". For any other type the contact part is left off.
        /// When the account number is null or empty the IBAN takes its place, and null parts become
        /// empty strings in the format.
        /// </summary>
        public static string GetIdent(string IBAN, string kontonummerOhneNullen, string blz, string hbciUnterkonto, AccountType kontotyp, string waehrungskuerzel, string kontaktId)
        {
            string ident = string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}-{3}-{4}",
                                                                !string.IsNullOrEmpty(kontonummerOhneNullen) ? kontonummerOhneNullen : IBAN,
                                                                blz, 
                                                                hbciUnterkonto, 
                                                                kontotyp,
                                                                waehrungskuerzel);
            if (kontotyp == AccountType.CREDITCARD)
                ident += "-" + kontaktId;

            return ident;
        }

        public static string GetAccountnumberWithoutZeros(string kontonummer)
        {
            // "000123" becomes "123", "000" becomes an empty string, and null stays null.
            return kontonummer?.TrimStart('0');
        }

        /// <summary>
        /// The check runs through the registered ISwitchThread's ExecuteSync. The local result is
        /// filled by the lambda and read only after ExecuteSync returns.
        /// </summary>
        public static bool IsWindowVisible(string windowName)
        {
          Boolean result = false;
          MeinGeld.Services.Base.Helper.RegisteredInstances.Resolve<ISwitchThread>().ExecuteSync (()=>IsWindowVisible(windowName, out result));
          return result;
        }

        private static void IsWindowVisible(string windowName, out Boolean result)
        {
          try
          {
            // Matches on the window's Name property, not its title. Any exception, for example
            // when there is no current Application, yields false.
            result = Application.Current.Windows.OfType<Window>().Any(w => w.Name == windowName);
          }
          catch (Exception)
          {
            result = false;
          }
        }

        /// <summary>
        /// Returns false whenever either side is null, even if both are null; otherwise it compares
        /// Ident strings ordinally.
        /// </summary>
        public Boolean CompareAccounts(IKontoTickerKonto konto, IKontoTickerKonto kontoToCompare)
        {
            if (konto == null || kontoToCompare == null)
                return false;
            
            return konto.Ident == kontoToCompare.Ident;
        }

        public Boolean CompareBookings(IKontoTickerBuchung buchung, IKontoTickerBuchung buchungToCompare)
        {
            if (buchung == null || buchungToCompare == null)
                return false;

            // Ids are compared only when both are positive. Example: ids 5 and 0 fall through to
            // comparing Hash.
            if (buchung.BuchungId > 0 && buchungToCompare.BuchungId > 0)
            {
                return buchung.BuchungId == buchungToCompare.BuchungId;
            }

            return buchung.Hash == buchungToCompare.Hash;
        }

        /// <summary>
        /// Returns the entries of the second list that match some entry of the first, in the order
        /// of the first. An entry that matches several entries of the first list is added once per
        /// match. A null argument gives an empty list.
        /// </summary>
        public IList<IKontoTickerKonto> GetSameAccounts(IEnumerable<IKontoTickerKonto> kontenObermenge, IList<IKontoTickerKonto> kontenTeilmenge)
        {
            List<IKontoTickerKonto> konten = new List<IKontoTickerKonto>();
            if (kontenObermenge != null && kontenTeilmenge != null)
            {
              foreach (var kontoTickerKonto in kontenObermenge)
              {
                  konten.AddRange
                  (
                    kontenTeilmenge.Where(tickerKonto => CompareAccounts(kontoTickerKonto, tickerKonto))
                  );
              }
            }
            return konten;
        }

        public IList<IKontoTickerBuchung> GetSameBookings(IList<IKontoTickerBuchung> buchungObermenge, IList<IKontoTickerBuchung> buchungTeilmenge)
        {
            List<IKontoTickerBuchung> buchungen = new List<IKontoTickerBuchung>();
            if (buchungObermenge != null && buchungTeilmenge != null)
            {
              foreach (var kontoTickerBuchung in buchungObermenge)
              {
                  buchungen.AddRange
                  (
                    buchungTeilmenge.Where(tickerBuchung => CompareBookings(kontoTickerBuchung, tickerBuchung))
                  );
              }
            }
            return buchungen;
        }

        public void DeleteAccountsThatAreNotActive(IEnumerable<IKontoTickerKonto> kontenToDelete, IKontoTickerData kontoData)
        {
            if (kontoData == null || kontenToDelete == null)
                return;

            // Messages for each account are cleared before the account itself is removed from the
            // store.
            foreach (var kontoTickerKonto in kontenToDelete)
            {
                kontoData.ClearMessages(kontoTickerKonto);
                kontoData.RemoveKonto(kontoTickerKonto);
            }
        }

        public void SetBookingsTransfered(IEnumerable<IKontoTickerBuchung> transferedBookings, IKontoTickerData buchungData)
        {
            if (buchungData == null || transferedBookings == null)
                return;

            foreach (var kontoTickerBuchung in transferedBookings)
            {
                // Each booking is updated with false as the second argument. UpdateBuchungen is
                // then called once after the loop, not per booking.
                buchungData.UpdateBuchungBereitsUebertragen(kontoTickerBuchung, false);
            }
            buchungData.UpdateBuchungen();
        }

        public static Boolean KtStartsWithWindows()
        {
            return KtStartsWithWindows("");
        }

        /// <summary>
        /// An empty or null title falls back to KontotickerConstants.Titel. A registry error is
        /// logged and reported as false.
        /// </summary>
        public static Boolean KtStartsWithWindows(string titel)
        {
            try
            {
              Utils.Classes.Registry.Registry reg = new Utils.Classes.Registry.Registry();
              if (string.IsNullOrEmpty(titel))
                titel = KontotickerConstants.Titel;
              return reg.CheckIfValueExist(KontotickerConstants.RegPath, titel, KontotickerConstants.KontotickerName);
            }
            catch (Exception ex)
            {
              KontotickerLogging.Log(ex);
            }

            return false;
        }

        public static void SetKtWindowsStart()
        {
            SetKtWindowsStart("");
        }

        public static void SetKtWindowsStart(string titel)
        {
          try
          {
            Utils.Classes.Registry.Registry reg = new Utils.Classes.Registry.Registry();
            if (string.IsNullOrEmpty(titel))
              titel = KontotickerConstants.Titel;
            // GetEntryAssembly can be null, for example when called from unmanaged code, so the
            // executing assembly's location is used instead.
            String path = Assembly.GetEntryAssembly()?.Location ?? Assembly.GetExecutingAssembly().Location;
            reg.RegisterSubKeyForProduct(KontotickerConstants.KontotickerName, titel, path, KontotickerConstants.RegPath, KontotickerConstants.FromRegCommandLineArg);
          }
          catch (Exception ex)
          {
            KontotickerLogging.Log(ex);
          }
        }

        public static void UnsetKtWindowsStart()
        {
            UnsetKtWindowsStart("");
        }

        public static void UnsetKtWindowsStart(string titel)
        {
          try
          {
            Utils.Classes.Registry.Registry reg = new Utils.Classes.Registry.Registry();
            if (string.IsNullOrEmpty(titel))
              titel = KontotickerConstants.Titel;
            reg.RegisterDeleteSubKey(KontotickerConstants.RegPath, titel, KontotickerConstants.KontotickerName);
          }
          catch (Exception ex)
          {
            KontotickerLogging.Log(ex);
          }
        }

        /// <summary>
        /// The executable is expected as processName plus ".exe" in the executing directory. The
        /// started Process is returned to the caller, who owns it.
        /// </summary>
        public static Process StartProcess(string processName, string arguments)
        {
            return Process.Start(new ProcessStartInfo { FileName = System.IO.Path.Combine(Utils.Classes.Utils.GetExecutingDirectory(), processName + ".exe"), Arguments = arguments });
        }
    }
}
