/*
 * Checks that ComUtil.GetEnumerator walks a wrapped ArrayList in order, yielding Variants whose
 * object element still answers a late-bound Value read. It also checks that Reset allows an
 * identical second pass and that an object with no enumerator raises error 438.
 */
using System.Collections;
using VBAEngine.Interop;
using VBARuntime.Model;
using VBARuntime.Runtime;
using Xunit;

namespace VBAEngine.Tests
{
    public class EnumeratorTests
    {
        [Fact]
        public void ForEachOverACollection()
        {
            Counter item = new Counter { Value = 9 };
            using (var e = ComUtil.GetEnumerator(Com.Wrap(new ArrayList { 1, "two", item })))
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    Assert.True(e.MoveNext());
                    Assert.Equal(1, ((Variant)e.Current).LongValue());
                    Assert.True(e.MoveNext());
                    Assert.Equal("two", ((Variant)e.Current).StringValue());
                    Assert.True(e.MoveNext());
                    Assert.Equal(9, ComUtil.LateGet((Variant)e.Current, null, "Value", null, null, null).LongValue());
                    Assert.False(e.MoveNext());
                    e.Reset();
                }
            }
            // 438 is VBA's "Object doesn't support this property or method" error.
            Assert.Equal(438, Assert.Throws<VBARuntimeException>(() => ComUtil.GetEnumerator(Com.Wrap(new Counter()))).Number);
        }
    }
}
