/*
 * Tests object identity across native round trips, reference counting with parent release, and
 * VBAObjectManager caching. Wrapped modules and .NET objects come back as the same instance, and
 * the COM cache decides whether a cleared wrapper is reused.
 */
using VBAEngine.Interop;
using VBARuntime.Model;
using Xunit;

namespace VBAEngine.Tests
{
    public class ObjectTests
    {
        [Fact]
        public void ModuleAndDotNetObjectKeepTheirIdentity()
        {
            VbaModule module = new VbaModule();
            Variant back = Com.RoundTrip(Com.Wrap(module));
            // The module inside the returned wrapper is the original instance.
            Assert.Same(module, ((VBAComObject)back.GetObject()).GetRuntimeModuleBase());

            Counter counter = new Counter();
            back = Com.RoundTrip(Com.Wrap(counter));
            // A change made after the round trip is visible, so no copy was made.
            counter.Value = 7;
            Assert.Equal(7, ComUtil.LateGet(back, null, "Value", null, null, null).LongValue());
        }

        [Fact]
        public void CreateVBAComObjectWrapsObjectsOnly()
        {
            Assert.IsType<VBAComObject>(ComUtil.CreateVBAComObject(Variant.CreateObject(new Counter())).GetObject());
            Assert.Equal("text", ComUtil.CreateVBAComObject(Variant.FromObject("text")).StringValue());
        }

        [Fact]
        public void ReferenceCountParentCacheAndClear()
        {
            ComUtil.Initialize();
            VBAComObject obj = VBAComObject.Create(new Counter()), parent = VBAComObject.Create(new Counter());
            obj.Add();
            obj.SetParent(parent);
            // One Add followed by one Release leaves the object destroyed, and destruction also
            // reaches the parent set by SetParent.
            obj.Release();
            Assert.True(obj.IsDestroyed());
            Assert.True(parent.IsDestroyed());

            VBAObjectManager objMng = new VBAObjectManager();
            Variant wrapped = Com.Wrap(new Counter());
            VBAComObject first = (VBAComObject)Com.RoundTrip(wrapped, objMng).GetObject();
            objMng.Clear();
            // Clear destroys the cached wrapper, yet the next round trip returns that same
            // instance, no longer destroyed.
            Assert.True(first.IsDestroyed());
            VBAComObject second = (VBAComObject)Com.RoundTrip(wrapped, objMng).GetObject();
            Assert.Same(first, second);
            Assert.False(second.IsDestroyed());

            // After ClearComCache, caching is off, so a later round trip builds a new wrapper.
            ComUtil.ClearComCache();
            Assert.False(ComUtil.IsComCachable());
            objMng.Clear();
            Assert.NotSame(second, Com.RoundTrip(wrapped, objMng).GetObject());
            // Balances the ComUtil.Initialize call at the start of the test.
            ComUtil.Uninitialize();
        }
    }
}
