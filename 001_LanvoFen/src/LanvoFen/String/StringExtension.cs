using Newtonsoft.Json;

namespace LanvoFen.String
{
    public static class StringExtension
    {
        /// <summary>
        /// 对象转为json
        /// </summary>
        public static string ObjToJson(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// json转为对象
        /// </summary>
        public static T JsonToObj<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
