namespace LanvoFen.Utility.Object
{
    public class ToObj
    {
        /// <summary>
        /// 转为整数，不是数字时返回默认值
        /// </summary>
        public static int GetInt32(string value, int defaultValue)
        {
            int result;
            return int.TryParse(value, out result) ? result : defaultValue;
        }
    }
}
