using System;

namespace SyraLor {
    /// <summary>
    /// Where a label goes when the label side is set to raw TSPL: TSPL sent to a receipt printer
    /// prints as garbage, so a label whose target is the ticket printer is printed as a ticket
    /// image instead.
    /// </summary>
    internal static class PrinterLabelRoute {
        /// <summary>
        /// True when the label would land on the ticket printer: the page named the ticket printer
        /// (the direct ticket queue or the paired printer) rather than the label queue, or the
        /// label target is the same device as the ticket target (same queue, same IP and port,
        /// same COM port), or the label queue is the paired driver printer.
        /// </summary>
        public static bool LabelIsTicketPrinter(DirectPrintCfg cfg, string printer, string paired) {
            if (cfg == null) return false;
            printer = (printer ?? "").Trim();
            paired = (paired ?? "").Trim();
            PrinterDirect.Target l = cfg.TargetOf("l");
            string lq = l.Conn == "queue" ? (l.Queue ?? "").Trim() : "";
            bool tQueue = cfg.TicketDirect && cfg["tConn"] == "queue";
            string tq = tQueue ? cfg["tQueue"].Trim() : "";
            if (printer.Length > 0 && !Same(printer, lq) && (Same(printer, tq) || Same(printer, paired))) return true;
            if (l.Missing().Length > 0) return false;
            if (cfg.TicketDirect) {
                PrinterDirect.Target t = cfg.TargetOf("t");
                if (t.Conn != l.Conn || t.Missing().Length > 0) return false;
                if (l.Conn == "tcp") return Same(t.Ip.Trim(), l.Ip.Trim()) && t.Port == l.Port;
                if (l.Conn == "com") return Same(t.Com.Trim(), l.Com.Trim());
                return Same(tq, lq);
            }
            return lq.Length > 0 && Same(lq, paired);
        }

        static bool Same(string a, string b) {
            return a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
