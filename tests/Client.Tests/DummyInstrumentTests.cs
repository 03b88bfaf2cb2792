/*
 * Runs the client's download of a dummy instrument's stored readings against the shared test
 * service, with no WPF present. A module initializer first hooks assembly resolution. It then
 * builds the WindowsBase, PresentationCore and PresentationFramework assemblies in memory, holding
 * only the types and members the client touches, so the client's view models, services and App can
 * load. The test registers a fresh user and a fresh instrument record, then attaches the dummy's
 * communications to the instrument's view model. It downloads through ConnectedInstrumentsService
 * and checks that the service now holds 20 readings for that instrument.
 */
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
        /// <summary>
        /// Shared fixture of the "Service" collection, giving the registration call and the HTTP
        /// client the test builds on.
        /// </summary>
        private readonly ServiceFixture service;

        /// <summary>
        /// xUnit passes in the one fixture instance that every test class in the "Service"
        /// collection shares.
        /// </summary>
        public DummyInstrumentTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// WPF does not run here: Window, in the signatures of the activity monitor and of the jobs
        /// (which are given no window), resolves to an empty type of the same name, and
        /// Application.Current.Dispatcher.Invoke, by which the view models change what the views show,
        /// to a dispatcher that runs the action on the calling thread; MessageBox.Show(text) throws.
        /// App's static constructor (the language and tooltip metadata it overrides) finds stand-ins
        /// that do nothing, so the site and group models, which ask App for their services, load.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void WindowWithoutWpf()
        {
            // WindowsBase stands in the shared framework too (a facade): the stand-in has a context of its own.
            var windowsBaseContext = new System.Runtime.Loader.AssemblyLoadContext("WindowsBase");
            // Caches WindowsBase once built, so every later request, from either load context,
            // gets the same Dispatcher, DependencyProperty and PropertyMetadata types that
            // PresentationFramework's types derive from or store.
            System.Reflection.Assembly windowsBase = null;
            // Declared as null first so the lambda can call itself when PresentationFramework
            // needs WindowsBase built before it.
            Func<System.Runtime.Loader.AssemblyLoadContext, System.Reflection.AssemblyName, System.Reflection.Assembly> resolve = null;
            resolve = (context, name) =>
            {
                // A second request for WindowsBase returns the cached assembly instead of emitting
                // a new one with distinct types.
                if (name.Name == "WindowsBase" && windowsBase != null) return windowsBase;
                // Any other assembly name returns null, which leaves it to the normal probing.
                if (name.Name != "PresentationFramework" && name.Name != "WindowsBase" && name.Name != "PresentationCore") return null;
                // Only the side effect counts here: it fills windowsBase, whose types the
                // PresentationFramework branch reads below; the returned assembly is dropped.
                if (name.Name == "PresentationFramework") resolve(context, new System.Reflection.AssemblyName("WindowsBase") { Version = name.Version });
                // The requested name and version are kept so the client's references bind to this
                // assembly; typeof(object).Assembly is the core library the emitted code refers
                // to.
                var assembly = new System.Reflection.Emit.PersistedAssemblyBuilder(new System.Reflection.AssemblyName(name.Name) { Version = name.Version }, typeof(object).Assembly);
                var module = assembly.DefineDynamicModule(name.Name);
                if (name.Name == "WindowsBase")
                {
                    // Dispatcher stays open until CreateType further down, after all of its
                    // methods and its constructor are defined.
                    var dispatcher = module.DefineType("System.Windows.Threading.Dispatcher", System.Reflection.TypeAttributes.Public);
                    // Instance method, so argument 0 is the dispatcher and argument 1 the action,
                    // which runs at once on the calling thread.
                    var invoke = dispatcher.DefineMethod("Invoke", System.Reflection.MethodAttributes.Public, null, new[] { typeof(Action) }).GetILGenerator();
                    invoke.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
                    invoke.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(Action).GetMethod("Invoke"));
                    invoke.Emit(System.Reflection.Emit.OpCodes.Ret);
                    // InvokeAsync runs the action at once too; its operation is awaited as a completed task.
                    var operation = module.DefineType("System.Windows.Threading.DispatcherOperation", System.Reflection.TypeAttributes.Public);
                    // Returns Task.CompletedTask's awaiter, which fits the await pattern, so
                    // awaiting an operation goes on without waiting.
                    var awaiter = operation.DefineMethod("GetAwaiter", System.Reflection.MethodAttributes.Public, typeof(System.Runtime.CompilerServices.TaskAwaiter), Type.EmptyTypes).GetILGenerator();
                    awaiter.Emit(System.Reflection.Emit.OpCodes.Call, typeof(Task).GetProperty("CompletedTask").GetMethod);
                    awaiter.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(Task).GetMethod("GetAwaiter"));
                    awaiter.Emit(System.Reflection.Emit.OpCodes.Ret);
                    // Parameterless constructor that the InvokeAsync overloads use to return a
                    // fresh operation.
                    var operationNew = operation.DefineDefaultConstructor(System.Reflection.MethodAttributes.Public);
                    // InvokeAsync(Action) calls the action first, then returns a new, already
                    // finished operation.
                    var invokeAsync = dispatcher.DefineMethod("InvokeAsync", System.Reflection.MethodAttributes.Public, operation, new[] { typeof(Action) }).GetILGenerator();
                    invokeAsync.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
                    invokeAsync.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(Action).GetMethod("Invoke"));
                    invokeAsync.Emit(System.Reflection.Emit.OpCodes.Newobj, operationNew);
                    invokeAsync.Emit(System.Reflection.Emit.OpCodes.Ret);
                    // Created before the generic operation type below, which derives from it.
                    operation.CreateType();
                    // So do InvokeAsync(action, priority) and InvokeAsync<TResult>(func, priority), as the route editor focuses its name field.
                    var priority = module.DefineEnum("System.Windows.Threading.DispatcherPriority", System.Reflection.TypeAttributes.Public, typeof(int));
                    priority.CreateType();
                    // Same body as InvokeAsync(Action); the priority argument is never read.
                    var withPriority = dispatcher.DefineMethod("InvokeAsync", System.Reflection.MethodAttributes.Public, operation, new[] { typeof(Action), priority }).GetILGenerator();
                    withPriority.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
                    withPriority.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(Action).GetMethod("Invoke"));
                    withPriority.Emit(System.Reflection.Emit.OpCodes.Newobj, operationNew);
                    withPriority.Emit(System.Reflection.Emit.OpCodes.Ret);
                    // Derives from DispatcherOperation, so it inherits GetAwaiter, and awaiting it
                    // yields no value.
                    var operationOf = module.DefineType("System.Windows.Threading.DispatcherOperation`1", System.Reflection.TypeAttributes.Public, operation);
                    operationOf.DefineGenericParameters("TResult");
                    var operationOfNew = operationOf.DefineDefaultConstructor(System.Reflection.MethodAttributes.Public);
                    operationOf.CreateType();
                    // The method is defined bare because its return and parameter types depend on
                    // the TResult it declares next.
                    var withResult = dispatcher.DefineMethod("InvokeAsync", System.Reflection.MethodAttributes.Public);
                    var result = withResult.DefineGenericParameters("TResult")[0];
                    var function = typeof(Func<>).MakeGenericType(result);
                    withResult.SetReturnType(operationOf.MakeGenericType(result));
                    withResult.SetParameters(function, priority);
                    var withResultCode = withResult.GetILGenerator();
                    withResultCode.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
                    // Func<TResult> over an emitted generic parameter cannot be reflected on
                    // directly, so TypeBuilder.GetMethod maps the open Invoke onto it.
                    withResultCode.Emit(System.Reflection.Emit.OpCodes.Callvirt, System.Reflection.Emit.TypeBuilder.GetMethod(function, typeof(Func<>).GetMethod("Invoke")));
                    // The function's result is dropped; only the side effect of running it is
                    // kept.
                    withResultCode.Emit(System.Reflection.Emit.OpCodes.Pop);
                    // Builds a DispatcherOperation<TResult> through the open constructor mapped
                    // onto the constructed type.
                    withResultCode.Emit(System.Reflection.Emit.OpCodes.Newobj, System.Reflection.Emit.TypeBuilder.GetConstructor(operationOf.MakeGenericType(result), operationOfNew));
                    withResultCode.Emit(System.Reflection.Emit.OpCodes.Ret);
                    // The dependency property system, as far as App's static constructor calls it.
                    module.DefineType("System.Windows.DependencyObject", System.Reflection.TypeAttributes.Public).CreateType();
                    // Only a parameterless constructor, which FrameworkPropertyMetadata's
                    // constructor calls.
                    var metadata = module.DefineType("System.Windows.PropertyMetadata", System.Reflection.TypeAttributes.Public);
                    metadata.DefineDefaultConstructor(System.Reflection.MethodAttributes.Public);
                    metadata.CreateType();
                    var property = module.DefineType("System.Windows.DependencyProperty", System.Reflection.TypeAttributes.Public);
                    // OverrideMetadata(Type, PropertyMetadata) returns at once, so App's overrides
                    // change nothing.
                    property.DefineMethod("OverrideMetadata", System.Reflection.MethodAttributes.Public, null, new[] { typeof(Type), metadata }).GetILGenerator().Emit(System.Reflection.Emit.OpCodes.Ret);
                    // Used by the static initialisers that fill the FrameworkElement and
                    // ToolTipService fields.
                    property.DefineDefaultConstructor(System.Reflection.MethodAttributes.Public);
                    property.CreateType();
                    // Defined before Dispatcher is created, because the Dispatcher getter below
                    // constructs one.
                    var dispatcherNew = dispatcher.DefineDefaultConstructor(System.Reflection.MethodAttributes.Public);
                    var owner = module.DefineType("System.Windows.Threading.DispatcherObject", System.Reflection.TypeAttributes.Public);
                    // Only the get_Dispatcher method is emitted, with no property, since compiled
                    // calls name the getter method; each call returns a new, stateless dispatcher.
                    var get = owner.DefineMethod("get_Dispatcher", System.Reflection.MethodAttributes.Public, dispatcher, Type.EmptyTypes).GetILGenerator();
                    get.Emit(System.Reflection.Emit.OpCodes.Newobj, dispatcherNew);
                    get.Emit(System.Reflection.Emit.OpCodes.Ret);
                    owner.DefineDefaultConstructor(System.Reflection.MethodAttributes.Public);
                    dispatcher.CreateType();
                    owner.CreateType();
                }
                else if (name.Name == "PresentationCore")
                {
                    // XmlLanguage.GetLanguage(string) is static and returns null for every tag.
                    var language = module.DefineType("System.Windows.Markup.XmlLanguage", System.Reflection.TypeAttributes.Public);
                    var get = language.DefineMethod("GetLanguage", System.Reflection.MethodAttributes.Public | System.Reflection.MethodAttributes.Static, language, new[] { typeof(string) }).GetILGenerator();
                    get.Emit(System.Reflection.Emit.OpCodes.Ldnull);
                    get.Emit(System.Reflection.Emit.OpCodes.Ret);
                    language.CreateType();
                }
                else
                {
                    // Empty Window, so signatures that take a window resolve; the test passes
                    // none.
                    module.DefineType("System.Windows.Window", System.Reflection.TypeAttributes.Public).CreateType();
                    // Non-null because the recursive call above has already built WindowsBase.
                    var propertyType = windowsBase.GetType("System.Windows.DependencyProperty");
                    // The two static fields whose metadata App's static constructor overrides.
                    foreach (var (owner, field) in new[] { ("System.Windows.FrameworkElement", "LanguageProperty"), ("System.Windows.Controls.ToolTipService", "ShowDurationProperty") })
                    {
                        var type = module.DefineType(owner, System.Reflection.TypeAttributes.Public);
                        var stored = type.DefineField(field, propertyType, System.Reflection.FieldAttributes.Public | System.Reflection.FieldAttributes.Static | System.Reflection.FieldAttributes.InitOnly);
                        // The type initialiser stores a new DependencyProperty, so reading the
                        // field gives an object whose OverrideMetadata can be called.
                        var initialiser = type.DefineTypeInitializer().GetILGenerator();
                        initialiser.Emit(System.Reflection.Emit.OpCodes.Newobj, propertyType.GetConstructor(Type.EmptyTypes));
                        initialiser.Emit(System.Reflection.Emit.OpCodes.Stsfld, stored);
                        initialiser.Emit(System.Reflection.Emit.OpCodes.Ret);
                        type.CreateType();
                    }
                    // Its constructor takes the default value but ignores it and only calls the
                    // base parameterless constructor.
                    var frameworkMetadata = module.DefineType("System.Windows.FrameworkPropertyMetadata", System.Reflection.TypeAttributes.Public, windowsBase.GetType("System.Windows.PropertyMetadata"));
                    var metadataNew = frameworkMetadata.DefineConstructor(System.Reflection.MethodAttributes.Public, System.Reflection.CallingConventions.Standard, new[] { typeof(object) }).GetILGenerator();
                    metadataNew.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                    metadataNew.Emit(System.Reflection.Emit.OpCodes.Call, windowsBase.GetType("System.Windows.PropertyMetadata").GetConstructor(Type.EmptyTypes));
                    metadataNew.Emit(System.Reflection.Emit.OpCodes.Ret);
                    frameworkMetadata.CreateType();
                    // Derives from DispatcherObject, so Application.Current.Dispatcher reaches the
                    // inherited getter.
                    var application = module.DefineType("System.Windows.Application", System.Reflection.TypeAttributes.Public, windowsBase.GetType("System.Windows.Threading.DispatcherObject"));
                    var applicationNew = application.DefineDefaultConstructor(System.Reflection.MethodAttributes.Public);
                    // Current builds a new Application on every call, so it keeps no state between
                    // calls.
                    var current = application.DefineMethod("get_Current", System.Reflection.MethodAttributes.Public | System.Reflection.MethodAttributes.Static, application, Type.EmptyTypes).GetILGenerator();
                    current.Emit(System.Reflection.Emit.OpCodes.Newobj, applicationNew);
                    current.Emit(System.Reflection.Emit.OpCodes.Ret);
                    // Application.Current.Resources, whose "AppName" titles the message boxes: an empty dictionary.
                    var dictionary = module.DefineType("System.Windows.ResourceDictionary", System.Reflection.TypeAttributes.Public);
                    var dictionaryNew = dictionary.DefineDefaultConstructor(System.Reflection.MethodAttributes.Public);
                    // The indexer returns null for every key, "AppName" included.
                    var item = dictionary.DefineMethod("get_Item", System.Reflection.MethodAttributes.Public, typeof(object), new[] { typeof(object) }).GetILGenerator();
                    item.Emit(System.Reflection.Emit.OpCodes.Ldnull);
                    item.Emit(System.Reflection.Emit.OpCodes.Ret);
                    // Each Resources call returns a new, empty dictionary.
                    var resources = application.DefineMethod("get_Resources", System.Reflection.MethodAttributes.Public, dictionary, Type.EmptyTypes).GetILGenerator();
                    resources.Emit(System.Reflection.Emit.OpCodes.Newobj, dictionaryNew);
                    resources.Emit(System.Reflection.Emit.OpCodes.Ret);
                    dictionary.CreateType();
                    application.CreateType();
                    // The view models check what they are given before a job: a message box shown here fails the test.
                    var result = module.DefineEnum("System.Windows.MessageBoxResult", System.Reflection.TypeAttributes.Public, typeof(int));
                    var button = module.DefineEnum("System.Windows.MessageBoxButton", System.Reflection.TypeAttributes.Public, typeof(int));
                    var image = module.DefineEnum("System.Windows.MessageBoxImage", System.Reflection.TypeAttributes.Public, typeof(int));
                    var messageBox = module.DefineType("System.Windows.MessageBox", System.Reflection.TypeAttributes.Public);
                    // Four Show overloads: text alone, then caption with buttons, with an image,
                    // and with a default result.
                    foreach (var parameters in new[] { new[] { typeof(string) }, new[] { typeof(string), typeof(string), button }, new[] { typeof(string), typeof(string), button, image }, new[] { typeof(string), typeof(string), button, image, result } })
                    {
                        var show = messageBox.DefineMethod("Show", System.Reflection.MethodAttributes.Public | System.Reflection.MethodAttributes.Static, result, parameters).GetILGenerator();
                        // Each overload throws NotSupportedException instead of showing anything.
                        show.Emit(System.Reflection.Emit.OpCodes.Newobj, typeof(NotSupportedException).GetConstructor(Type.EmptyTypes));
                        show.Emit(System.Reflection.Emit.OpCodes.Throw);
                    }
                    // The enums are created after the Show methods that use them in their
                    // signatures.
                    foreach (var type in new[] { result, button, image }) type.CreateType();
                    messageBox.CreateType();
                }
                // The built assembly is saved to memory and loaded from there.
                var file = new System.IO.MemoryStream();
                assembly.Save(file);
                file.Position = 0;
                // WindowsBase goes into its own context and into the cache; the other assemblies
                // load into the context that asked for them.
                if (name.Name == "WindowsBase") return windowsBase = windowsBaseContext.LoadFromStream(file);
                return context.LoadFromStream(file);
            };
            // Resolving is raised only after normal probing fails; it is hooked on both contexts
            // so a failed load in either ends up here.
            System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += resolve;
            windowsBaseContext.Resolving += resolve;
        }

        /// <summary>
        /// Records the result passed to End and every report's message; Begin and Update do
        /// nothing.
        /// </summary>
        internal class Activity : IInstrumentActivityStatus
        {
            public ActivityResults Result;
            public List<string> Reports = new List<string>();
            public void Begin(Window window, string title, string serialNumber, int stages) { }
            public void Update(int currentStage, string stageMessage, int stagePercentCompleted) { }
            public void End(ActivityResults result) => Result = result;
            public void AddReport(ReportMessage message) => Reports.Add(message.Message);
        }

        /// <summary>
        /// User details with fixed Windows and computer names; SetCurrentUser only replaces User.
        /// </summary>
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
            // No receivers of earlier tests: the panels there refresh their counts when a download ends.
            GalaSoft.MvvmLight.Messaging.Messenger.Reset();
            // A random six-character suffix gives each run a new login, since the service and its
            // users are shared with other tests.
            var login = "dummy" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Registered in the administrators group, and the test stops here if registration
            // fails.
            Assert.True((await service.RegisterAsync(login, "dummy-password", ServiceFixture.AdministratorsGroup)).Result);
            // Settings come from Settings.Load, and the client from the fixture, so calls reach
            // the in-process service.
            var gam = new DownloadStoreTests.InProcessService(Settings.Load(), service.Client());
            // A positive value means the login succeeded and later calls run as this user.
            Assert.True((await gam.GetTokenAsync(login, "dummy-password")).Value > 0);
            var dummy = new DummyInstrument();
            // A random suffix keeps the serial number from matching an instrument that an earlier
            // run created.
            dummy.Information.SerialNumber = "FAKE" + Guid.NewGuid().ToString("N").Substring(0, 5);
            Assert.True((await gam.CreateInstrumentAsync(new Instrument { SerialNumber = dummy.Information.SerialNumber })).Value > 0);
            // The view model wraps the record fetched back from the service, so it carries the
            // service's Id.
            var instrument = new OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels.Instrument(await gam.GetInstrumentAsync(dummy.Information.SerialNumber));
            // Set through reflection, so the download talks to the dummy's communications rather
            // than to hardware.
            typeof(OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels.Instrument).GetProperty("Communications").SetValue(instrument, dummy);
            var activity = new Activity();
            // Builds the service with the in-process client, the recording activity, the new user
            // and a logger that discards output.
            var connected = new ConnectedInstrumentsService(gam, activity, new TestUser { LoginName = login, User = await gam.GetCurrentUser() }, NullLoggerFactory.Instance);
            // The download works on the instruments in this collection, so the instrument must be
            // added first.
            connected.ConnectedInstruments.Add(instrument);

            await connected.DownloadReadingsAsync(null, false);

            // On failure, the assertion message lists every report the download added.
            Assert.True(activity.Result == ActivityResults.Success, string.Join("\n", activity.Reports));
            // Filters on the instrument's Id alone; every other filter is null.
            var stored = await gam.GetReadingsAsync(null, null, null, null, instrument.Data.Id, null, null);
            // The dummy's 20 stored readings must all reach the service.
            Assert.Equal(20, stored.Readings.Count);
        }
    }
}
