/*
 * Holds the general application settings (app info, tray, system, logger and a user table keyed by
 * name) and stores them in commonsettings.json through the ConfigBase base class. ResetPassword
 * finds a user by lowercased name, replaces its stored hash and then calls the inherited Save.
 * Clone builds a new instance on the same path manager.
 */
using Raynova.Baselib.Config;
using Raynova.Baselib.Config.Common;
using Raynova.Baselib.Model.UserInfo;
using System.Collections.Generic;
using System.Linq;

namespace Raynova.Baselib.Config.Common
{
    /// <summary>
    /// 通用配置类，继承自 ConfigBase，负责系统通用参数的管理。
    /// </summary>
    public class CommonSettings : ConfigBase
    {
        /// <summary>
        /// 应用程序信息。
        /// 包含应用程序类型和文件名称等基本信息。
        /// </summary>
        public AppInfo App { get; set; } = new AppInfo();

        /// <summary>
        /// 托盘警示设置。
        /// 包含托盘警告提示的相关配置。
        /// </summary>
        public TraySettings Tray { get; set; } = new TraySettings();

        /// <summary>
        /// 系统管理相关设置。
        /// 包含系统信息管理的相关参数。
        /// </summary>
        public SystemInfo System { get; set; } = new SystemInfo();

        /// <summary>
        /// 日志记录相关设置。
        /// 包含日志记录的配置参数。
        /// </summary>
        public LoggerSettings Logger { get; set; } = new LoggerSettings();
        
        /// <summary>
        /// 系统用户信息。
        /// 包含系统用户的基本信息。
        /// </summary>
        public Dictionary<string, User> Users { get; set; } = new Dictionary<string, User>();
        
        /// <summary>
        /// 通用配置构造函数。
        /// </summary>
        public CommonSettings() { }

        /// <summary>
        /// 指定路径的通用配置构造函数。
        /// </summary>
        /// <param name="pathManager">路径管理器</param>
        public CommonSettings(Raynova.Baselib.Module.PathManager pathManager) : base(pathManager) { }
        
        /// <summary>
        /// 配置文件名。
        /// </summary>
        protected override string FileName => "commonsettings.json";

        /// <summary>
        /// 重置用户密码。
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="passwordHash">密码哈希字符串</param>
        public void ResetPassword(string username, string passwordHash)
        {
            // The name is lowercased before lookup, so "Admin" and "admin" reach the same entry,
            // while a key stored with capitals is never found; username must not be null.
            Users.TryGetValue(username.ToLower(), out var user);
            // An unknown user or a null hash returns early, so nothing changes and nothing is
            // saved.
            if (user == null || passwordHash == null)
                return;
            
            user.PasswordHash = passwordHash;
            // Save runs only after the hash is replaced, so each successful reset is written right
            // away.
            Save();
        }
        
        /// <summary>
        /// 克隆设置对象。
        /// </summary>
        /// <returns>克隆的设置对象</returns>
        public CommonSettings Clone()
        {
            // App, Tray, System and Logger are the same objects in both copies, so editing their
            // members affects both. Only the Users dictionary is new, and it still holds the
            // original User instances.
            return new CommonSettings(PathManager)
            {
                App = this.App,
                Tray = this.Tray,
                System = this.System,
                Logger = this.Logger,
                Users = this.Users.ToDictionary(x => x.Key, x => x.Value)
            };
        }
    }
}
