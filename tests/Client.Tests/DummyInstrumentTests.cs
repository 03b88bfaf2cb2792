using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging.Abstractions;
using OBLAVIK.Melletor.DummyInstruments;
using OBLAVIK.Melletor.GasAnalyserManager.Client;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Service.Tests;
using Xunit;

namespace Client.Tests
{
    /// <summary>The dummy instrument (010), the client's instrument for trying without hardware.</summary>
    [Collection("Service")]
    public class DummyInstrumentTests
    {
        private readonly ServiceFixture service;

        public DummyInstrumentTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// WPF does not run here: Window, in the signatures of the activity monitor and of the jobs
        /// (which are given no window), resolves to an empty type of the same name.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void WindowWithoutWpf()
        {
            System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                if (name.Name != "PresentationFramework") return null;
                var assembly = new System.Reflection.Emit.PersistedAssemblyBuilder(new System.Reflection.AssemblyName(name.Name) { Version = name.Version }, typeof(object).Assembly);
                assembly.DefineDynamicModule(name.Name).DefineType("System.Windows.Window", System.Reflection.TypeAttributes.Public).CreateType();
                var image = new System.IO.MemoryStream();
                assembly.Save(image);
                image.Position = 0;
                return context.LoadFromStream(image);
            };
        }

        internal class Activity : IInstrumentActivityStatus
        {
            public ActivityResults Result;
            public List<string> Reports = new List<string>();
            public void Begin(Window window, string title, string serialNumber, int stages) { }
            public void Update(int currentStage, string stageMessage, int stagePercentCompleted) { }
            public void End(ActivityResults result) => Result = result;
            public void AddReport(ReportMessage message) => Reports.Add(message.Message);
        }

        internal class TestUser : ICurrentUser
        {
            public UserAccountData User { get; set; }
            public string LoginName { get; set; }
            public string WindowsName => "tester";
            public string ComputerName => "test-pc";
            public bool CanSeeUsers => true;
            public void SetCurrentUser(UserAccountData user) => User = user;
        }

        [Fact]
        public async Task The_dummys_stored_readings_download_into_the_service()
        {
            var login = "dummy" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.True((await service.RegisterAsync(login, "dummy-password", ServiceFixture.AdministratorsGroup)).Result);
            var gam = new DownloadStoreTests.InProcessService(Settings.Load(), service.Client());
            Assert.True((await gam.GetTokenAsync(login, "dummy-password")).Value > 0);
            var dummy = new DummyInstrument();
            dummy.Information.SerialNumber = "FAKE" + Guid.NewGuid().ToString("N").Substring(0, 5);
            Assert.True((await gam.CreateInstrumentAsync(new Instrument { SerialNumber = dummy.Information.SerialNumber })).Value > 0);
            var instrument = new OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels.Instrument(await gam.GetInstrumentAsync(dummy.Information.SerialNumber));
            typeof(OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels.Instrument).GetProperty("Communications").SetValue(instrument, dummy);
            var activity = new Activity();
            var connected = new ConnectedInstrumentsService(gam, activity, new TestUser { LoginName = login, User = await gam.GetCurrentUser() }, NullLoggerFactory.Instance);
            connected.ConnectedInstruments.Add(instrument);

            await connected.DownloadReadingsAsync(null, false);

            Assert.True(activity.Result == ActivityResults.Success, string.Join("\n", activity.Reports));
            var stored = await gam.GetReadingsAsync(null, null, null, null, instrument.Data.Id, null, null);
            Assert.Equal(20, stored.Readings.Count);
        }
    }
}
