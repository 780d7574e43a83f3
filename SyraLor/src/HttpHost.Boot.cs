/*
 * Builds the HTTP host's fixed setup and shared boot state. The instance constructor keeps the web
 * and data folders and creates a printer bridge and a Verifactu bridge over the data folder. The
 * static constructor fills, once per process, the tables and settings every host shares: upload
 * kinds, Spanish comparison rules, the shop-zone theme table, an epoch, values from OfficeCloudUrl
 * and OffinReadMin, image-list timings and an empty boot-note list. Per-host fields hold the
 * till's identity and role, plus separate lock objects for separate writes. The zone themes are
 * written as '|'-separated strings that BootZnTheme and BootList split into lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Builds a host over a data folder; nothing starts until Start. www is the web folder
        /// beside SyraLor.exe ("" for the --upgrade-backup run, which only zips the data). A test
        /// till talks to its own gateway port so it never meets the installed one.
        /// </summary>
        public HttpHost(string www, string dataDir)
        {
            // A null www is stored as "", the same value the backup-only run passes, so the field
            // is never null; dataDir is kept as given, with no null check.
            _www = www ?? "";
            _dataDir = dataDir;
            // The printer bridge works over the same data folder as the host, and is created here
            // even though nothing else starts until Start.
            _printers = new PrinterBridge(dataDir);
            // TestMode.On is read once, here, so the bridge kind is fixed for this host's life. In
            // test mode the three-argument overload gets the port from VfsTestGatewayPort() and a
            // true flag; otherwise the one-argument overload is used.
            _verifactu = TestMode.On
                ? new VerifactuBridge(dataDir, VfsTestGatewayPort(), true)
                : new VerifactuBridge(dataDir);
        }

        /// <summary>
        /// Runs once, before the type's first use, so every HttpHost in the process shares these
        /// values. If any call here throws, the runtime raises TypeInitializationException and the
        /// type cannot be used for the rest of the process.
        /// </summary>
        static HttpHost()
        {
            // Seven kinds, in a fixed order.
            KbUpKinds = new string[] { "cat", "uncat", "zh", "unzh", "brand", "ai", "mm" };
            // GetCultureInfo returns a cached, read-only culture, so one CompareInfo for Spanish
            // collation is held and reused rather than fetched on each compare.
            s_catCmp = CultureInfo.GetCultureInfo("es-ES").CompareInfo;
            ZnThemes = BootZnThemes();
            // Kind is Unspecified, so comparing this value with local or UTC times does no
            // time-zone conversion.
            PsuEpoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
            OfficeCloud = OfficeCloudUrl();
            OffinMin = OffinReadMin();
            // The image list is rebuilt after a minute; until ten minutes the old list is still
            // served while the new one builds.
            ImgListTtl = TimeSpan.FromMinutes(1).Ticks;
            // Both values are stored as ticks (10,000 per millisecond): one minute is 600,000,000
            // and ten minutes is 6,000,000,000.
            ImgListDrop = TimeSpan.FromMinutes(10).Ticks;
            // Starts empty; each entry is a string array.
            _codeBootNotes = new List<string[]>();
        }

        /// <summary>The listening port, set by Start (0 before).</summary>
        public int Port { get; private set; }

        /// <summary>This till's id, loaded or created by Start (device-id.txt).</summary>
        private string _deviceId;
        /// <summary>"host" or "slave"; hub-role.txt, host when there is none.</summary>
        private string _hubRole = "host";
        /// <summary>The main till a slave syncs with, "ip:port" (sync-host.txt); "" on a main till.</summary>
        private string _masterHost = "";

        /// <summary>
        /// Each of these locks is its own readonly monitor, so work under one never waits on
        /// another, and the object a lock uses can never be swapped.
        /// </summary>
        private readonly object _shopWriteLock = new object();
        private readonly object _storeModuleLock = new object();
        private readonly object _usersWriteLock = new object();
        private readonly object _userUiLock = new object();
        private readonly object _custFileLock = new object();
        /// <summary>
        /// Starts empty.
        /// </summary>
        private string _custCodeBootNote = "";
        /// <summary>Serialises read-edit-write of shop-settings.json (device names, industry, Verifactu).</summary>
        private readonly object _devNameLock = new object();

        /// <summary>
        /// Ordinal comparison is case-sensitive and ignores culture: two nulls are equal, but null
        /// and "" are not.
        /// </summary>
        private static bool StringEquals(string a, string b)
        {
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        /// <summary>NtQueryInformationProcess class 0; only the parent id is read (ParentPid).</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            /// <summary>
            /// The field order must match the native structure, because Sequential layout maps the
            /// fields in declaration order. All six fields are IntPtr, so the size follows the
            /// process bitness: 48 bytes in a 64-bit process and 24 in a 32-bit one.
            /// </summary>
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        /// <summary>
        /// Shop zones and what belongs in them, for the zone suggestions (ZnSuggestJson). Names are
        /// matched inside the zone's name, Cats against the start of a product's category, Strong
        /// and Weak inside its names. Lists are '|'-separated; matching folds case and accents.
        /// </summary>
        private static ZnTheme[] BootZnThemes()
        {
            // Eighteen themes, kept in this order. Some words appear in more than one theme, for
            // example "lata" is a weak word for both drinks and grocery, and "congelad" is both a
            // name and a strong word for frozen.
            return new ZnTheme[]
            {
                BootZnTheme("drinks", "bebida|beguda|refresco|licor|vino|drink|饮料|酒水",
                    "Bebidas|Refrescos|Licores|饮料|酒水",
                    "agua|refresco|zumo|cerveza|vino|cava|licor|ron|ginebra|whisky|vodka|cola|tonica|bebida energetica|可乐|啤酒|矿泉水|果汁",
                    "botella|lata|brik"),
                BootZnTheme("dairy", "lacteo|lactic|nevera|frigorific|refrigerad|奶|冷藏",
                    "Lácteos|Refrigerados|奶制品|冷藏",
                    "leche|yogur|queso|mantequilla|nata|batido|natillas|flan|牛奶|酸奶|奶酪",
                    "fresco|fresc"),
                BootZnTheme("frozen", "congelad|congelat|frozen|冷冻|速冻",
                    "Congelados|冷冻|速冻",
                    "helado|congelad|polo|pizza|croqueta|hielo|冰淇淋|速冻|冻",
                    "frio"),
                BootZnTheme("bakery", "panader|fleca|bolleria|desayuno|esmorzar|面包|早餐",
                    "Panadería|Bollería|Desayuno|面包|早餐",
                    "pan de|barra de pan|pan molde|galleta|magdalena|croissant|bizcocho|cereales|tostada|cafe|infusion|cola cao|面包|饼干|麦片",
                    "desayuno"),
                BootZnTheme("sweets", "dulce|golosina|caramelo|snack|aperitivo|llaminadur|零食|糖果",
                    "Dulces|Golosinas|Snacks|Aperitivos|零食|糖果",
                    "chocolate|caramelo|chicle|gominola|chuche|piruleta|patatas fritas|chips|frutos secos|pipas|palomitas|巧克力|糖|薯片|口香糖",
                    "bolsa|sabor"),
                BootZnTheme("grocery", "alimentacion|alimentacio|despensa|comestible|conserva|食品|调料|粮油",
                    "Alimentación|Conservas|Despensa|食品|调料|粮油",
                    "arroz|aceite|pasta|macarron|espagueti|harina|azucar|sal fina|sal marina|conserva|atun|legumbre|garbanzo|lenteja|tomate frito|salsa|especia|vinagre|caldo|大米|面条|酱油|醋|油",
                    "paquete|tarro|lata"),
                BootZnTheme("fruit", "fruta|fruteria|fruita|verdura|hortaliza|水果|蔬菜",
                    "Frutas|Verduras|Fruta y verdura|水果|蔬菜",
                    "manzana|platano|naranja|pera|uva|fresa|melon|sandia|limon|patata|cebolla|ajo|lechuga|tomate|pimiento|zanahoria|苹果|香蕉|橙|土豆|洋葱|蔬菜|水果",
                    "granel|kg"),
                BootZnTheme("cleaning", "limpieza|neteja|drogueria|清洁|洗涤|日化",
                    "Limpieza|Droguería|清洁|洗涤|日化",
                    "lejia|detergente|suavizante|friegasuelos|lavavajillas|limpiador|fregona|escoba|bayeta|estropajo|ambientador|insecticida|bolsa de basura|洗衣|洗洁精|拖把|扫把",
                    "spray|recambio|multiusos"),
                BootZnTheme("hygiene", "higiene|perfumeria|cosmetic|belleza|bellesa|个人护理|化妆品|洗护",
                    "Higiene|Perfumería|Cosmética|Belleza|个人护理|化妆品",
                    "champu|gel de ducha|jabon|desodorante|dentifrico|pasta de dientes|cepillo de dientes|compresa|panal|toallita|colonia|crema|maquillaje|pintalabios|esmalte|cuchilla|papel higienico|洗发水|沐浴露|牙膏|牙刷|化妆",
                    "piel|cabello"),
                BootZnTheme("stationery", "papeleria|papereria|escolar|oficina|llibreria|文具|办公",
                    "Papelería|Material escolar|Oficina|文具|办公",
                    "boligrafo|lapiz|cuaderno|libreta|goma de borrar|sacapuntas|tijera|pegamento|rotulador|subrayador|folio|carpeta|estuche|regla|celo|grapadora|笔|本子|文具|胶水",
                    "papel|escolar"),
                BootZnTheme("hardware", "ferreteria|bricolaje|bricolatge|herramienta|eina|五金|工具",
                    "Ferretería|Bricolaje|Herramientas|五金|工具",
                    "destornillador|martillo|tornillo|clavo|taco|alicate|llave inglesa|cinta americana|silicona|taladro|broca|candado|bisagra|cola blanca|螺丝|钉|锤|钳",
                    "metal|acero"),
                BootZnTheme("electric", "electric|iluminacion|il·luminacio|lampara|电器|电料|灯",
                    "Electricidad|Iluminación|Electrónica|电器|电料|灯具",
                    "bombilla|pila|bateria|cable|enchufe|ladron|alargador|regleta|linterna|led|cargador|auricular|interruptor|电池|灯泡|插座|充电器|数据线",
                    "usb|voltio|vatio"),
                BootZnTheme("kitchen", "menaje|cocina|cuina|hogar|llar|厨房|家居|厨具",
                    "Menaje|Cocina|Hogar|厨具|厨房|家居",
                    "sarten|olla|cazo|cazuela|plato|vaso|taza|cubierto|cuchillo|tenedor|cuchara|tupper|fiambrera|bandeja|colador|termo|锅|碗|盘|杯|筷子",
                    "plastico|vidrio|ceramica"),
                BootZnTheme("toys", "juguete|juguet|joguina|infantil|玩具",
                    "Juguetes|Juegos|玩具",
                    "juguete|muneca|peluche|pelota|puzzle|cromo|coche teledirigido|pistola de agua|plastilina|玩具|积木|娃娃",
                    "nino|nina|infantil"),
                BootZnTheme("textile", "textil|ropa|roba|moda|calzado|服装|衣服|鞋",
                    "Textil|Ropa|Moda|Calzado|服装|鞋",
                    "calcetin|camiseta|pantalon|braga|calzoncillo|sujetador|pijama|toalla|sabana|gorro|guante|bufanda|zapatilla|chancla|袜子|内衣|毛巾|拖鞋",
                    "talla|algodon"),
                BootZnTheme("pets", "mascota|animal|animals|宠物",
                    "Mascotas|Animales|宠物",
                    "pienso|arena para gato|arena de gato|collar|correa|comedero|snack para perro|猫粮|狗粮|猫砂",
                    "perro|gato|gos|gat"),
                BootZnTheme("garden", "jardin|jardi|huerto|hort|terraza|园艺|花园",
                    "Jardín|Jardinería|园艺",
                    "maceta|semilla|manguera|sustrato|abono|regadera|tijera de podar|planta artificial|花盆|种子|水管",
                    "planta|flor"),
                BootZnTheme("party", "fiesta|festa|cumpleanos|aniversari|party|派对|节日",
                    "Fiestas|Cumpleaños|Decoración|派对|节日",
                    "globo|vela de cumpleanos|confeti|disfraz|serpentina|guirnalda|pinata|mascara|气球|蜡烛|彩带",
                    "decoracion|decoracio")
            };
        }

        /// <summary>
        /// The key is stored exactly as given. Each of the other four strings is split into its own
        /// list, so changing one theme's lists does not affect another's.
        /// </summary>
        private static ZnTheme BootZnTheme(string key, string names, string cats, string strong, string weak)
        {
            ZnTheme t = new ZnTheme();
            t.Key = key;
            t.Names = BootList(names);
            t.Cats = BootList(cats);
            t.Strong = BootList(strong);
            t.Weak = BootList(weak);
            return t;
        }

        private static List<string> BootList(string s)
        {
            // RemoveEmptyEntries drops empty pieces, so "a||b" gives [a, b] and "" gives an empty
            // list; spaces are kept, so "pan de" stays one entry. A null s throws
            // NullReferenceException.
            return new List<string>(s.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
