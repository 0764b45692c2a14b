namespace Config
{
    /// <summary>
    /// 配置基类
    /// </summary>
    public abstract class BaseConfig
    {
        /// <summary>
        /// 配置项的键
        /// </summary>
        public abstract string Key { get; set; }

        /// <summary>
        /// 校验配置是否有效
        /// </summary>
        public abstract bool IsValid();
    }
}
