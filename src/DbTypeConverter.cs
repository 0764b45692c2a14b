using Newtonsoft.Json;
using SqlSugar;
using System;

namespace Data.SqlSugar
{
    /// <summary>
    /// 数据库类型 DbType 的 Converter
    /// </summary>
    public class DbTypeConverter : JsonConverter<DbType>
    {
        public override void WriteJson(JsonWriter writer, DbType value, JsonSerializer serializer)
        {
            // 写入类型名称
            writer.WriteValue(value.ToString());
        }

        /// <summary>
        /// Accepts either the enum name, matched case-insensitively, or its integer value; any
        /// other token such as null or a boolean is rejected with an exception.
        /// </summary>
        public override DbType ReadJson(
            JsonReader reader,
            Type objectType,
            DbType existingValue,
            bool hasExistingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.String)
            {
                string text = reader.Value.ToString();
                // Enum.TryParse also accepts numeric strings such as "0", so a quoted number is
                // kept only when it is a defined member, as in the integer branch.
                if (Enum.TryParse(typeof(DbType), text, true, out object result) && Enum.IsDefined(typeof(DbType), result))
                {
                    return (DbType)result;
                }

                throw new JsonSerializationException("无效的数据库类型名称: " + text);
            }

            if (reader.TokenType == JsonToken.Integer)
            {
                int intValue = Convert.ToInt32(reader.Value);
                // Integers outside the defined members are rejected here instead of being cast to
                // an undefined DbType value.
                if (Enum.IsDefined(typeof(DbType), intValue))
                {
                    return (DbType)intValue;
                }

                throw new JsonSerializationException($"无效的数据库类型值: {intValue}");
            }

            throw new JsonSerializationException($"不支持的 JSON Token: {reader.TokenType}");
        }
    }
}
