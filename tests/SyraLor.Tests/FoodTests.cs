using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace SyraLor.Tests
{
    [Collection("host")]
    public class FoodTests
    {
        readonly PosProc _h;
        public FoodTests(SharedHost h) { _h = h.P; }

        static readonly MethodInfo Parse = typeof(HttpHost).Assembly.GetType("SyraLor.MiniJson").GetMethod("Parse", BindingFlags.Public | BindingFlags.Static);

        /// <summary>A request body the way HandleFood hands it on (MiniJson objects).</summary>
        static Dictionary<string, object> Body(string json) { return (Dictionary<string, object>)Parse.Invoke(null, new object[] { json }); }

        static Reply Op(InProc h, string json) { return InProc.Res(h.Call("FoodOpLocked", Body(json))); }

        // The restaurant routes belong to the restaurant industry, which comes with the
        // licence: a retail till refuses them. Behind that gate a waiter opens a table, orders and
        // sends the round to the kitchen, and the floor's rules hold.
        [Fact]
        public void Restaurant_is_gated_and_runs_a_table_behind_the_gate()
        {
            foreach (string p in new[] { "/api/food/state", "/api/bar/cfg", "/api/foodqr/state" })
            {
                Reply r = _h.Get(p);
                Assert.Equal(404, r.Code);
                Assert.Equal("not_food", r["error"]);
            }
            Assert.Equal("not_food", _h.Post("/api/food/op", new { op = "open", uid = "fd-1", table = "salon-1" })["error"]);

            using (var h = new InProc())
            {
                Assert.Equal(true, h.Call("FoodLoadLocked"));
                Reply open = Op(h, "{\"op\":\"open\",\"uid\":\"fd-open-1\",\"table\":\"salon-1\",\"seats\":2,\"by\":\"Marta\"}");
                Assert.Equal("fd-open-1", open["tid"]);
                Assert.Equal("busy", Op(h, "{\"op\":\"open\",\"uid\":\"fd-open-2\",\"table\":\"salon-1\"}")["error"]);
                Assert.Equal("no_table", Op(h, "{\"op\":\"open\",\"uid\":\"fd-open-3\",\"table\":\"cocina-9\"}")["error"]);

                Op(h, "{\"op\":\"lines\",\"uid\":\"fd-l1\",\"tid\":\"fd-open-1\",\"set\":["
                    + "{\"lid\":\"a\",\"name\":\"Paella\",\"qty\":2,\"price\":12.5,\"dest\":\"kitchen\"},"
                    + "{\"lid\":\"b\",\"name\":\"Caña\",\"qty\":1,\"price\":2}]}");
                Reply sent = Op(h, "{\"op\":\"send\",\"uid\":\"fd-s1\",\"tid\":\"fd-open-1\"}");
                var tab = (Dictionary<string, object>)((object[])sent["tabs"])[0];
                var paella = (Dictionary<string, object>)((object[])tab["lines"])[0];
                Assert.Equal("Paella", paella["name"]);
                Assert.NotEqual("", paella["sentAt"]);

                Assert.Equal("sent_locked", Op(h, "{\"op\":\"lines\",\"uid\":\"fd-l2\",\"tid\":\"fd-open-1\",\"set\":[{\"lid\":\"a\",\"qty\":1}]}")["error"]);
                Assert.Equal("bad_qty", Op(h, "{\"op\":\"lines\",\"uid\":\"fd-l3\",\"tid\":\"fd-open-1\",\"set\":[{\"lid\":\"c\",\"name\":\"Flan\",\"qty\":-1}]}")["error"]);
                Assert.Equal("has_sent", Op(h, "{\"op\":\"cancel\",\"uid\":\"fd-c1\",\"tid\":\"fd-open-1\"}")["error"]);
                Assert.Equal("no_tab", Op(h, "{\"op\":\"seats\",\"uid\":\"fd-x1\",\"tid\":\"nope\",\"seats\":3}")["error"]);

                Reply state = InProc.Res(h.Call("FoodStateLocked", ""));
                Assert.Single((object[])state["tabs"]);
                Assert.Equal(true, InProc.Res(h.Call("Food5DayLocked", ""))["ok"]);

                // The kitchen's ticket goes to its own network printer, set in the floor's settings.
                using (var kitchen = new TcpPrinter())
                {
                    Op(h, "{\"op\":\"cfg\",\"uid\":\"fd-cfg1\",\"direct\":{\"kitchen\":{\"conn\":\"tcp\",\"ip\":\"127.0.0.1\",\"port\":\"" + kitchen.Port + "\",\"width\":\"58\"}}}");
                    Reply pr = InProc.Res(h.Call("Food6PrintLocked", h.Req("POST", "/api/food/print"), Body("{\"dest\":\"kitchen\",\"image\":\"" + DirectPrintTests.Png(200, 60) + "\"}")));
                    Assert.Equal(true, pr["ok"]);
                    Assert.Equal(new byte[] { 0x1B, 0x40, 0x1D, 0x76, 0x30, 0x00, 48, 0 }, Sub(kitchen.Job(0), 8));
                    Assert.Equal("no_direct", InProc.Res(h.Call("Food6PrintLocked", h.Req("POST", "/api/food/print"), Body("{\"dest\":\"bar\",\"image\":\"x\"}")))["error"]);
                }
                // The printed menu needs the menu engine, which this install does not have.
                Assert.Equal("bad_ver", InProc.Res(h.Call("Food7Menu", h.Req("POST", "/api/food/menu"), Body("{\"ver\":\"99\"}")))["error"]);
                Assert.Equal("no_engine", InProc.Res(h.Call("Food7Menu", h.Req("POST", "/api/food/menu"), Body("{\"ver\":\"01\"}")))["error"]);
            }
        }

        // The bar and the QR-order parts behind the same gate: bar settings and pours; QR ordering
        // needs its own "qrorder" licence, and a code that cannot be verified is no such licence.
        [Fact]
        public void Bar_and_qr_order_behind_the_gate()
        {
            using (var h = new InProc())
            {
                h.Call("BarLoadLocked");
                Assert.Equal(true, InProcJson(h.Call("BarCfgReplyLocked", false))["ok"]);
                Assert.Equal(true, InProcJson(h.Call("BarPours", 7, Body("{}")))["ok"]);

                var lic = (Dictionary<string, object>)InProcJson(h.Call("FqStateJson"))["lic"];
                Assert.Equal(false, lic["ok"]);
                Assert.Equal("none", lic["why"]);
            }
            // A stored QR-order code that does not verify for this machine is refused.
            using (var h = new InProc(d =>
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(d, "store", "food"));
                System.IO.File.WriteAllText(System.IO.Path.Combine(d, "store", "food", "qr.json"), "{\"on\":true,\"lic\":\"QRQR-1234-5678-ABCD\"}");
            }))
            {
                var st = InProcJson(h.Call("FqStateJson"));
                Assert.Equal("bad", ((Dictionary<string, object>)st["lic"])["why"]);
                Assert.Equal(true, st["on"]);
            }
        }

        static byte[] Sub(byte[] b, int n)
        {
            var r = new byte[n];
            Array.Copy(b, r, n);
            return r;
        }

        static Reply InProcJson(object s)
        {
            return new Reply(200, "application/json", System.Text.Encoding.UTF8.GetBytes((string)s));
        }
    }
}
