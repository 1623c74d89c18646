using System;
using Rendazo.Kontoticker.Interfaces;

namespace Rendazo.Kontoticker.Classes
{
    /// <summary>
    /// Meldet, ob gerade eine PIN bearbeitet wird.
    /// </summary>
    public class PinHelper : IPinHelper
    {
        public event EventHandler<bool> PinChanging;

        public void RaisePinChangingEvent(bool changing)
        {
            PinChanging?.Invoke(this, changing);
        }
    }
}
