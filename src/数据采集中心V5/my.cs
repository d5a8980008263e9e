namespace 数据采集中心V5
{
    /// <summary>
    /// 程序的全局设置
    /// </summary>
    static class my
    {
        /// <summary>
        /// 界面语言：cn，en，de
        /// </summary>
        public static string Language = "cn";
        public static string appname = "数据采集中心V5";
        /// <summary>
        /// 当前使用的记录仪
        /// </summary>
        public static Plant m_plant;
    }
}
