// Stand-in for the bank access (Rendazo.Banking.Adapter, LT5Banking, Rendazo.MeinGeld.LetsTrade): the bank is a
// server that can't be had, so the adapter answers from a bank file that a person writes,
// <MeinGeld application data>/Bank/<BLZ>_<Kontonummer>.csv, a line a booking "yyyy-MM-dd;Betrag;Name;Verwendungszweck"
// (amount with a decimal point), a line starting with * not yet booked. Every answer holds all bookings: those
// delivered before (the starting point counts them; it changes only when the file does) to be upserted, the others
// to be added. Contact blobs are "ContactId;timestamp".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LT5Banking;
using LT5Banking.Interface;
using LT5Banking.Response;
using Rendazo.Banking.Adapter.Interfaces;
using Rendazo.MeinGeld.LetsTrade.Constanten;
using Rendazo.MeinGeld.Services;

namespace Rendazo.Banking.Adapter.Interfaces
{
    public enum AccountType
    {
        UNKNOWN,
        GIRO,
        CREDITCARD
    }

    /// <summary>A plain new booking has no action (it is added); a changed one is upserted.</summary>
    public enum BookingAction
    {
        NotSet = 0,
        Add = NotSet,
        Create = NotSet,
        Upsert = 1,
        Update = Upsert,
        Delete = 2
    }

    public interface IBankingAdapterBase
    {
        IMovementResponse GetAccountMovements(IAccessAccount account, string startingPoint, string pin);

        IOrderResponse GetOrders(IAccessAccount account, TransactionType type);
    }

    public interface IBankContact
    {
        string ContactId { get; set; }
        string ContactBLOB { get; set; }
        object DialogParameters { get; set; }
        object AdditionalCacheData { get; set; }
        IBankingAdapterBase BankingAdapter { get; }
    }

    public interface IAccessAccount
    {
        string AccountNumber { get; }
        string BankCode { get; }
        string Currency { get; }
        string ProductName { get; }
        string Displayname { get; }
        string SubAccountCharacteristic { get; }
        int AccessType { get; }
        AccountType AccountType { get; }
        IBankContact BankContact { get; }
    }

    public interface IBankBooking
    {
        string BankCode { get; }
        string AccountNumber { get; }
        DateTime ValidityDate { get; }
        string Name { get; }
        decimal Amount { get; }
        string BookingIdentifier { get; }
        BookingAction Action { get; }
        string Purpose { get; }
        DateTime Grenztag { get; }
    }
}

namespace LT5Banking
{
    public enum BankingResponseResult
    {
        Success,
        Failed,
        PinRequired
    }
}

namespace LT5Banking.Response
{
    public class Balance
    {
        public decimal Amount { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public interface IMovementResponse
    {
        BankingResponseResult Status { get; }
        string Message { get; }
        bool IsExecuted { get; }
        string NewStartingPoint { get; }
        Balance ClosingBalance { get; }
        IEnumerable<IBankBooking> BookedBookings { get; }
        IEnumerable<IBankBooking> NonBookedBookings { get; }

        string Serialize();
    }

    public interface IOrderResponse : IDisposable
    {
        IList<string> EntryList { get; }
        bool ContactChanged { get; }
        string ContactBlob { get; }
    }
}

namespace LT5Banking.Interface
{
    public interface IContact : IDisposable
    {
        string ContactId { get; }
        string Blob { get; }
    }

    public interface IMGGlobalAdapterInterface
    {
        IContact GetContactByBlob(string blob);

        int CompareContacts(IContact first, IContact second);

        IEnumerable<IContact> ExecuteTechDbConversion();
    }
}

namespace Rendazo.MeinGeld.LetsTrade.Constanten
{
    public enum TransactionType
    {
        OutstandingOrdersEnquire,
        ChangeOutstandingOrdersEnquire,
        StartChoreographyOutstandingOrdersEnquire,
        ChangeChoreographyOutstandingOrdersEnquire
    }
}

namespace Rendazo.MeinGeld.LetsTrade.Contracts
{
    public class LetsTradeApp
    {
        public static LetsTradeApp Instance { get; } = new LetsTradeApp();

        public IMGGlobalAdapterInterface GetAdapter() => new ContactAdapter();

        private class Contact : IContact
        {
            public string ContactId { get; set; }
            public string Blob { get; set; }
            public DateTime Stand { get; set; }

            public void Dispose()
            {
            }
        }

        /// <summary>Works on contact blobs "ContactId;timestamp"; the technical database is empty.</summary>
        private class ContactAdapter : IMGGlobalAdapterInterface
        {
            public IContact GetContactByBlob(string blob)
            {
                var parts = blob.Split(';');
                return new Contact { ContactId = parts[0], Blob = blob, Stand = DateTime.Parse(parts[1], CultureInfo.InvariantCulture) };
            }

            public int CompareContacts(IContact first, IContact second)
            {
                var a = (Contact)first;
                var b = (Contact)second;
                if (a.ContactId != b.ContactId)
                {
                    return 3;
                }
                return a.Stand == b.Stand ? 0 : a.Stand > b.Stand ? 1 : 2;
            }

            public IEnumerable<IContact> ExecuteTechDbConversion() => new IContact[0];
        }
    }
}

namespace Rendazo.Banking.Adapter
{
    public class GlobalBankingAdapter
    {
        public static GlobalBankingAdapter Instance { get; } = new GlobalBankingAdapter();

        public IBankingAdapterBase GetAdapter(IBankContact contact) => new FileBankingAdapter();
    }

    public class FileBankingAdapter : IBankingAdapterBase
    {
        public static string Folder => Path.Combine(SpecialFolders.GetApplicationDataDirectory(false), "Bank");

        private class MovementResponse : IMovementResponse
        {
            public BankingResponseResult Status { get; set; }
            public string Message { get; set; } = string.Empty;
            public bool IsExecuted => Status == BankingResponseResult.Success;
            public string NewStartingPoint { get; set; }
            public Balance ClosingBalance { get; set; }
            public IEnumerable<IBankBooking> BookedBookings { get; set; } = new IBankBooking[0];
            public IEnumerable<IBankBooking> NonBookedBookings { get; set; } = new IBankBooking[0];
            public string Text { get; set; }

            public string Serialize() => Text;
        }

        private class Booking : IBankBooking
        {
            public string BankCode { get; set; }
            public string AccountNumber { get; set; }
            public DateTime ValidityDate { get; set; }
            public string Name { get; set; }
            public decimal Amount { get; set; }
            public string BookingIdentifier { get; set; }
            public BookingAction Action { get; set; }
            public string Purpose { get; set; }
            public DateTime Grenztag { get; set; }
        }

        private class OrderResponse : IOrderResponse
        {
            public IList<string> EntryList { get; } = new List<string>();
            public bool ContactChanged => false;
            public string ContactBlob => null;

            public void Dispose()
            {
            }
        }

        private static string Hash(string text)
        {
            using (var sha = SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }

        private static Booking Parse(string line, string identifier, BookingAction action, DateTime now)
        {
            var parts = line.Split(new[] { ';' }, 4);
            return new Booking
            {
                ValidityDate = DateTime.ParseExact(parts[0].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                Amount = decimal.Parse(parts[1].Trim(), CultureInfo.InvariantCulture),
                Name = parts.Length > 2 ? parts[2].Trim() : string.Empty,
                Purpose = parts.Length > 3 ? parts[3].Trim() : string.Empty,
                BookingIdentifier = identifier,
                Action = action,
                Grenztag = now
            };
        }

        public IMovementResponse GetAccountMovements(IAccessAccount account, string startingPoint, string pin)
        {
            if (string.IsNullOrEmpty(pin))
            {
                return new MovementResponse { Status = BankingResponseResult.PinRequired, Message = "Für das Konto " + account.AccountNumber + " ist eine PIN erforderlich." };
            }
            var file = Path.Combine(Folder, account.BankCode + "_" + account.AccountNumber + ".csv");
            if (!File.Exists(file))
            {
                return new MovementResponse { Status = BankingResponseResult.Failed, Message = "Die Bank antwortet nicht für das Konto " + account.AccountNumber + " (BLZ " + account.BankCode + ")." };
            }
            var now = DateTime.Now;
            var lines = File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToList();
            var booked = lines.Where(l => !l.StartsWith("*")).ToList();
            int.TryParse((startingPoint ?? string.Empty).Split(':')[0], out var delivered);
            var bookings = booked.Select((l, i) => Parse(l, Hash(i + ":" + l), i < delivered ? BookingAction.Upsert : BookingAction.Add, now)).ToList();
            return new MovementResponse
            {
                Status = BankingResponseResult.Success,
                NewStartingPoint = booked.Count + ":" + Hash(string.Join("\n", lines)),
                ClosingBalance = new Balance { Amount = booked.Sum(l => Parse(l, null, BookingAction.Add, now).Amount), Timestamp = now },
                BookedBookings = bookings,
                NonBookedBookings = lines.Where(l => l.StartsWith("*")).Select(l => Parse(l.Substring(1), Hash(l), BookingAction.Upsert, now)).ToList(),
                Text = string.Join(Environment.NewLine, lines)
            };
        }

        public IOrderResponse GetOrders(IAccessAccount account, TransactionType type) => new OrderResponse();
    }
}
