namespace ZalviZo;

/// <summary>界面文字：中文、西班牙语、英语。</summary>
internal static class L
{
    public static string Lang { get; private set; } = "zh";

    /// <summary>Anything but "es" or "en" gives Chinese.</summary>
    public static void Init(string? lang) => Lang = lang == "es" || lang == "en" ? lang : "zh";

    /// <summary>An unknown key is shown as itself.</summary>
    public static string T(string key) => texts.TryGetValue(key, out var t) ? (Lang == "es" ? t.es : Lang == "en" ? t.en : t.zh) : key;

    static readonly Dictionary<string, (string zh, string es, string en)> texts = new()
    {
        ["app"] = ("ZalviZo 远程协助", "ZalviZo Asistencia remota", "ZalviZo Remote Assist"),
        ["devid"] = ("本机识别码", "ID de este equipo", "This PC's ID"),
        ["pass"] = ("临时密码", "Contraseña temporal", "One-time password"),
        ["renew"] = ("换一个", "Renovar", "Renew"),
        ["renewHint"] = ("把识别码和密码告诉协助你的人", "Dé el ID y la contraseña a quien le ayuda", "Give the ID and password to your helper"),
        ["allow"] = ("允许远程控制", "Permitir control remoto", "Allow remote control"),
        ["allowSub"] = ("关闭后任何人都连不进来", "Si está apagado, nadie puede entrar", "When off, nobody can connect"),
        ["unatt"] = ("无人值守访问", "Acceso desatendido", "Unattended access"),
        ["unattSub"] = ("凭固定密码连入，无需确认", "Con la contraseña fija, sin confirmar", "Fixed password, no confirmation"),
        ["fixedSet"] = ("修改固定密码", "Cambiar contraseña fija", "Change fixed password"),
        ["fixedNone"] = ("设置固定密码", "Definir contraseña fija", "Set fixed password"),
        ["trusted"] = ("已信任设备（{0}）", "Dispositivos de confianza ({0})", "Trusted devices ({0})"),
        ["autostart"] = ("开机自动启动", "Iniciar con Windows", "Start with Windows"),
        ["idle"] = ("等待连接", "Esperando conexión", "Waiting for a connection"),
        ["idleOff"] = ("远程控制已关闭", "Control remoto apagado", "Remote control is off"),
        ["beingCtl"] = ("正在被控制", "Equipo controlado", "Being controlled"),
        ["connFor"] = ("已连接 {0} 分钟", "conectado {0} min", "connected {0} min"),
        ["disconnect"] = ("断开", "Desconectar", "Disconnect"),
        ["history"] = ("控制记录", "Historial", "History"),
        ["about"] = ("关于", "Acerca de", "About"),
        ["aboutText"] = ("让你信任的人查看并操作这台电脑。", "Deja que una persona de confianza vea y use este equipo.", "Lets someone you trust see and use this PC."),
        ["version"] = ("版本 {0}", "Versión {0}", "Version {0}"),
        ["lang"] = ("语言", "Idioma", "Language"),
        ["secure"] = ("连接已加密", "Conexión cifrada", "Encrypted connection"),
        ["show"] = ("显示", "Mostrar", "Show"),
        ["exit"] = ("退出", "Salir", "Exit"),
        ["banner"] = ("{0} 正在控制这台电脑", "{0} controla este equipo", "{0} is controlling this PC"),
        ["askTitle"] = ("允许 {0} 控制你的电脑？", "¿Permitir que {0} controle su equipo?", "Allow {0} to control your PC?"),
        ["askFrom"] = ("来自 {0}", "Desde {0}", "From {0}"),
        ["askInfo"] = ("对方将看到你的屏幕，并能操作鼠标和键盘。随时可以点「断开」结束。", "Verá su pantalla y podrá usar ratón y teclado. Puede desconectar en cualquier momento.", "They will see your screen and can use the mouse and keyboard. You can disconnect at any time."),
        ["askCount"] = ("{0} 秒后自动拒绝", "Se rechaza en {0} s", "Refused in {0} s"),
        ["yes"] = ("允许", "Permitir", "Allow"),
        ["no"] = ("拒绝", "Rechazar", "Refuse"),
        ["setFixed"] = ("固定密码（至少 8 个字符，输入两次）", "Contraseña fija (8 caracteres o más, dos veces)", "Fixed password (8 characters or more, twice)"),
        ["ok"] = ("确定", "Aceptar", "OK"),
        ["cancel"] = ("取消", "Cancelar", "Cancel"),
        ["tooShort"] = ("至少 8 个字符", "Mínimo 8 caracteres", "At least 8 characters"),
        ["hTime"] = ("时间", "Hora", "Time"),
        ["hWho"] = ("对方", "Quién", "Who"),
        ["hDev"] = ("设备", "Dispositivo", "Device"),
        ["hDur"] = ("时长", "Duración", "Duration"),
        ["hRes"] = ("结果", "Resultado", "Result"),
        ["hNote"] = ("记录只保存在这台电脑上", "El historial solo se guarda en este equipo", "The history is kept on this PC only"),
        ["trustTitle"] = ("已信任设备", "Dispositivos de confianza", "Trusted devices"),
        ["tLast"] = ("最近使用", "Último uso", "Last used"),
        ["tExp"] = ("有效期至", "Caduca", "Expires"),
        ["revoke"] = ("撤销所选", "Revocar selección", "Revoke selected"),
        ["revokeAll"] = ("全部撤销", "Revocar todos", "Revoke all"),
        ["trustNote"] = ("受信设备凭令牌直接连入，无需密码和确认。令牌 90 天后失效，修改固定密码后全部失效。", "Los dispositivos de confianza entran con su token, sin contraseña ni confirmación. Caduca a los 90 días o al cambiar la contraseña fija.", "Trusted devices connect with their token, without password or confirmation. Tokens expire after 90 days or when the fixed password changes."),
        ["r_ok"] = ("已结束", "Finalizada", "Ended"),
        ["r_kick"] = ("被断开", "Desconectada", "Disconnected"),
        ["r_no"] = ("已拒绝", "Rechazada", "Refused"),
        ["r_timeout"] = ("未应答", "Sin respuesta", "No answer"),
        ["r_badpass"] = ("密码错误", "Contraseña incorrecta", "Wrong password"),
        ["r_off"] = ("未开放", "Control apagado", "Control off"),
        ["r_busy"] = ("正忙", "Ocupado", "Busy"),
    };
}
