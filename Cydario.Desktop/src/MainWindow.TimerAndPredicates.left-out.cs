// Left out of the build (see the README): copies of MainWindow members from MainWindow.TimerAndPredicates.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    record Choice(int Id, string Name)
    {
        public override string ToString() => Name;
    }
    record AudioColor(string Id, string Name)
    {
        public override string ToString() => Name;
    }
    sealed class AttachmentUploadState
    {
        public double Percent;
        public bool Failed;
        public bool Completed;
        public Action? Refresh;
        public string Status = "";
    }
    sealed partial record MentionChoice(int Id, string Name, string Kind = "user")
    {
        public string DisplayName => Kind == "role" ? Name + " · " + Localization.T("身份组") : Name;
    }
    static readonly (string Permission, string Label)[] PermissionLabels =
    [
        ("SEND_MESSAGES", T("发送消息")), ("REACT_TO_MESSAGES", T("回应消息")),
        ("PIN_MESSAGES", T("置顶消息")), ("UPLOAD_FILES", T("上传文件")),
        ("JOIN_VOICE_CHANNELS", T("加入语音")), ("SHARE_SCREEN", T("共享屏幕")),
        ("ENABLE_WEBCAM", T("开启摄像头")), ("MANAGE_CHANNELS", T("管理频道")),
        ("MANAGE_CHANNEL_PERMISSIONS", T("管理频道权限")), ("MANAGE_CATEGORIES", T("管理分类")),
        ("MANAGE_ROLES", T("管理身份组")), ("MANAGE_EMOJIS", T("管理表情")),
        ("MANAGE_SETTINGS", T("管理平台设置")), ("MANAGE_USERS", T("管理用户")), ("MOVE_MEMBERS", T("移动语音成员")),
        ("MANAGE_MESSAGES", T("管理消息")), ("MANAGE_STORAGE", T("管理文件存储")),
        ("MANAGE_INVITES", T("管理邀请")), ("MANAGE_UPDATES", T("管理服务器更新")),
        ("MANAGE_PLUGINS", T("管理插件")), ("MANAGE_PLUGIN_PERMISSIONS", T("管理插件权限")),
        ("USE_PLUGINS", T("使用插件")), ("VIEW_USER_SENSITIVE_DATA", T("查看用户敏感信息")),
    ];
    /// <summary>
    /// Keys that need the extended-key flag when sent or matched as hotkeys.
    /// </summary>
    static readonly HashSet<Key> ExtendedKeys =
    [
        Key.RightCtrl, Key.RightAlt, Key.Insert, Key.Delete, Key.Home, Key.End,
        Key.PageUp, Key.PageDown, Key.Left, Key.Up, Key.Right, Key.Down,
        Key.NumLock, Key.Divide, Key.PrintScreen,
        Key.LWin, Key.RWin, Key.Apps
    ];
    static readonly (string Name, string Area, string Keywords)[] SettingsPages =
    [
        (T("个人资料"), T("用户设置"), T("头像 昵称 简介 颜色 资料 横幅")),
        (T("账号与安全"), T("用户设置"), T("密码 登录 账号 安全")),
        (T("语音与视频"), T("应用设置"), T("设备 麦克风 扬声器 耳机 输入 输出 摄像头 共享 编码 降噪")),
        (T("外观与聊天"), T("应用设置"), T("主题 字号 显示 成员 外观 聊天")),
        (T("通知"), T("应用设置"), T("通知 提醒 消息")),
        (T("语言"), T("应用设置"), T("语言 中文 英文 language English system")),
        (T("账号同步与收件箱"), T("应用设置"), T("同步 草稿 通知 账号")),
        (T("存储与缓存"), T("应用设置"), T("图片 缓存 头像 横幅 空间 清理")),
        (T("提示音"), T("应用设置"), T("声音 音效 提示音 音量 试听")),
        (T("快捷键"), T("应用设置"), T("键盘 按键 快捷键")),
        (T("关于 Cydario"), T("Windows 客户端"), T("版本 更新 日志 关于 Windows"))
    ];
}
