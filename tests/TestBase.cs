using System;
using System.IO;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.MeinGeld.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rendazo.Kontoticker.Tests
{
    /// <summary>All tests share one folder for MeinGeld's application data and start with empty Kontoticker data.</summary>
    public abstract class TestBase
    {
        static TestBase()
        {
            SpecialFolders.Root = Path.Combine(Path.GetTempPath(), "kontoticker-tests-" + Guid.NewGuid().ToString("N"));
        }

        protected TestBase()
        {
            KontoTickerData.DropInstance();
        }
    }
}
