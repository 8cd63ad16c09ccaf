using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using AppsCommon;
using AppsCommon.UI.App;
using AppsCommon.UI.Util;
using AppsCommon.UI.ViewModelHelpers;
using Xunit;
using IoCContainer = AppsCommon.IoC.IoC;

namespace Tests
{
    public class AppsCommonTests
    {
        // Test-only types, so that the process-wide IoC registrations of other tests are not touched.
        public interface IDependency { }
        public interface IServiceA { IDependency Dependency { get; } }
        public interface IUnregistered { }
        public interface IFresh { }

        public class Dependency : IDependency { }

        public class ServiceA : IServiceA
        {
            public static int Built;

            public ServiceA(IDependency dependency)
            {
                Dependency = dependency;
                Built++;
            }

            public IDependency Dependency { get; private set; }
        }

        public class Fresh : IFresh { }

        public class NeedsUnregistered
        {
            public NeedsUnregistered(IUnregistered missing) { }
        }

        [Fact]
        public void IoC_SingletonIsBuiltLazilyOnceWithInjectedConstructor()
        {
            ServiceA.Built = 0;
            // Registered before the dependency its constructor needs, as App.xaml.cs does with ContactsModel.
            IoCContainer.RegisterSingleton<IServiceA, ServiceA>();
            Assert.Equal(0, ServiceA.Built);

            var dependency = new Dependency();
            IoCContainer.RegisterInstance<IDependency>(dependency);

            IServiceA first = IoCContainer.Resolve<IServiceA>();
            IServiceA second = IoCContainer.Resolve<IServiceA>();

            Assert.Equal(1, ServiceA.Built);
            Assert.Same(first, second);
            Assert.Same(dependency, first.Dependency);
        }

        [Fact]
        public void IoC_RegisterTypeBuildsNewEachTime_UnregisteredThrows()
        {
            IoCContainer.RegisterType<IFresh, Fresh>();
            Assert.NotSame(IoCContainer.Resolve<IFresh>(), IoCContainer.Resolve<IFresh>());

            Assert.ThrowsAny<Exception>(() => IoCContainer.Resolve<IUnregistered>());

            // A registered class whose constructor needs an unregistered type cannot be built either.
            IoCContainer.RegisterType<NeedsUnregistered, NeedsUnregistered>();
            Assert.ThrowsAny<Exception>(() => IoCContainer.Resolve<NeedsUnregistered>());
        }

        [Fact]
        public void SortableObservableCollection_SortsInPlaceByKeyAndInsertsARangeAtItsIndex()
        {
            var list = new SortableObservableCollection<string>(new List<string> { "carol", "al", "bob", "dave" });

            list.Sort(s => s, ListSortDirection.Ascending);
            Assert.Equal(new[] { "al", "bob", "carol", "dave" }, list.ToArray());

            list.Sort(s => s.Length, ListSortDirection.Descending);
            Assert.Equal(new[] { "carol", "dave", "bob", "al" }, list.ToArray());

            list.Sort(s => s.Substring(1), StringComparer.Ordinal);
            Assert.Equal(new[] { "carol", "dave", "al", "bob" }, list.ToArray());

            list.InsertRange(new List<string> { "x", "y" }, 1);
            Assert.Equal(new[] { "carol", "x", "y", "dave", "al", "bob" }, list.ToArray());
        }

        private class ClickViewModel : IButtonViewModel
        {
            public readonly List<string> Clicks = new List<string>();

            public void ButtonClick(string propertyName)
            {
                Clicks.Add(propertyName);
            }
        }

        [Fact]
        public void ButtonTag_ClickReachesViewModel()
        {
            var vm = new ClickViewModel();
            new ButtonTag("Accept", vm).Click();
            new ButtonTag("Cancel", null).Click();

            Assert.Equal(new[] { "Accept" }, vm.Clicks.ToArray());
        }

        [Fact]
        public void SingleInstanceController_LaterInstanceHandsArgumentsToFirst()
        {
            var first = new SingleInstanceController(new string[0]);
            Assert.True(first.IsFirstInstance);

            string[] received = null;
            var done = new ManualResetEventSlim();
            first.ArgumentsReceived += args => { received = args; done.Set(); };

            var later = new SingleInstanceController(new[] { "/s", "/q" });
            Assert.False(later.IsFirstInstance);

            Assert.True(done.Wait(10000), "the first instance did not receive the arguments");
            Assert.Equal(new[] { "/s", "/q" }, received);
            GC.KeepAlive(first);
        }
    }
}
