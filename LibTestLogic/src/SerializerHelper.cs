/*
 * Gathers the serialisation helpers used by the setting classes: JSON read and write, DateTime as
 * text, and images as length-prefixed JPEG bytes in BinaryWriter/BinaryReader streams. JSON reads
 * go through CreateReadSettings, which honours $type entries but attaches SettingTypeBinder, so
 * each named type must come from this assembly or from the assemblies of the requested root type
 * and its generic arguments, or be a basic framework type. Image store and restore share one
 * format: an Int32 length followed by that many bytes, with 0 meaning no image.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Drawing.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 序列化相关功能函数
    /// </summary>
    public static class SerializerHelper
    {
        /// <summary>
        /// JSON，逆序列化对象
        /// </summary>
        /// <typeparam name="T">对象类型</typeparam>
        /// <param name="jsonStr">序列化字符串</param>
        /// <returns>逆序列化对象</returns>
        public static ObservableCollection<T> DeserializeParamList<T>(string jsonStr)
        {
            // The root type given to the binder is the collection type itself, so T's assembly
            // becomes allowed too.
            JsonSerializerSettings jsetting = CreateReadSettings(typeof(ObservableCollection<T>));
            return JsonConvert.DeserializeObject(jsonStr, typeof(ObservableCollection<T>), jsetting) as ObservableCollection<T>;
        }

        public static T DeserializeParam<T>(string jsonStr)
        {
            JsonSerializerSettings jsetting = CreateReadSettings(typeof(T));
            // Same binder rules as DeserializeParamList, with T as the root type.
            return (T)JsonConvert.DeserializeObject(jsonStr, typeof(T), jsetting);
        }

        private static JsonSerializerSettings CreateReadSettings(Type rootType)
        {
            JsonSerializerSettings jsetting = new JsonSerializerSettings();
            jsetting.TypeNameHandling = TypeNameHandling.All;
            // TypeNameHandling.All makes Json.NET act on $type entries; the binder is consulted
            // for each one and throws for types outside the allowed set.
            jsetting.Binder = new SettingTypeBinder(rootType);
            return jsetting;
        }

        private sealed class SettingTypeBinder : DefaultSerializationBinder
        {
            private readonly List<Assembly> ownAssemblies = new List<Assembly>();

            public SettingTypeBinder(Type rootType)
            {
                // The allowed list always holds this helper's own assembly, plus whatever
                // AddAssemblies adds from the root type.
                ownAssemblies.Add(typeof(SerializerHelper).Assembly);
                AddAssemblies(rootType);
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                // The base binder resolves the name first; the check then runs on the resolved
                // Type, and a rejected type stops the whole read with a
                // JsonSerializationException.
                Type type = base.BindToType(assemblyName, typeName);

                if (!IsKnownType(type))
                {
                    throw new JsonSerializationException(string.Format("Type '{0}' is not expected in setting data.", type.FullName));
                }

                return type;
            }

            private void AddAssemblies(Type type)
            {
                // Walks arrays to their element type and generic types to each argument, e.g.
                // ObservableCollection<TestParamItem> adds TestParamItem's assembly while the
                // collection's framework assembly is never added.
                if (type.IsArray)
                {
                    AddAssemblies(type.GetElementType());
                    return;
                }

                if (type.IsGenericType)
                {
                    foreach (Type arg in type.GetGenericArguments())
                    {
                        AddAssemblies(arg);
                    }
                }

                // Framework assemblies are left out so that they do not make every framework type
                // acceptable; the Contains check avoids duplicates.
                if (!IsFrameworkAssembly(type.Assembly) && !ownAssemblies.Contains(type.Assembly))
                {
                    ownAssemblies.Add(type.Assembly);
                }
            }

            private static bool IsFrameworkAssembly(Assembly assembly)
            {
                // Only two assemblies count as framework here: the one holding object and the one
                // holding ObservableCollection<>.
                return assembly == typeof(object).Assembly || assembly == typeof(ObservableCollection<>).Assembly;
            }

            private bool IsKnownType(Type type)
            {
                if (type.IsArray)
                {
                    return IsKnownType(type.GetElementType());
                }

                if (type.IsGenericType)
                {
                    // A generic type passes when its definition is from an allowed assembly, or is
                    // a framework type implementing IEnumerable, and every argument passes too,
                    // e.g. List<TestParamItem> is accepted while a non-collection framework
                    // generic is rejected.
                    Type definition = type.GetGenericTypeDefinition();
                    bool knownDefinition = ownAssemblies.Contains(definition.Assembly)
                        || (IsFrameworkAssembly(definition.Assembly) && typeof(IEnumerable).IsAssignableFrom(type));

                    return knownDefinition && type.GetGenericArguments().All(IsKnownType);
                }

                // Non-generic types from an allowed assembly pass without further checks.
                if (ownAssemblies.Contains(type.Assembly))
                {
                    return true;
                }

                // Outside the allowed assemblies, only these basic value and text types are
                // accepted.
                return type == typeof(object) || type == typeof(string) || type.IsPrimitive || type.IsEnum
                    || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid);
            }
        }

        /// <summary>
        /// JSON，序列化对象
        /// </summary>
        /// <typeparam name="T">对象类型</typeparam>
        /// <param name="json">对象</param>
        /// <returns>序列化字符串</returns>
        public static string SerializeList<T>(ObservableCollection<T> json)
        {
            JsonSerializerSettings jsetting = new JsonSerializerSettings();
            jsetting.TypeNameHandling = TypeNameHandling.All;
            return JsonConvert.SerializeObject(json);
        }

        public static string SerializeObject<T>(T json)
        {
            JsonSerializerSettings jsetting = new JsonSerializerSettings();
            jsetting.TypeNameHandling = TypeNameHandling.All;
            return JsonConvert.SerializeObject(json); 
        }

        /// <summary>
        /// 保存时间
        /// </summary>
        /// <param name="writer">流</param>
        /// <param name="time">时间</param>
        public static void StoreDateTime(BinaryWriter writer, DateTime time)
        {
            // DateTime.ToString() follows the current culture, and RestoreDateTime parses it back
            // under the same culture rules.
            writer.Write(time.ToString());
        }

        /// <summary>
        /// 恢复时间
        /// </summary>
        /// <param name="reader">流</param>
        /// <returns>时间</returns>
        public static DateTime RestoreDateTime(BinaryReader reader)
        {
            DateTime now = DateTime.MinValue;
            DateTime time;

            // Text that fails to parse gives DateTime.MinValue instead of an exception.
            if (DateTime.TryParse(reader.ReadString(), out time))
            {
                now = time;
            }

            return now;
        }

        /// <summary>
        /// 转换字节串为图片
        /// </summary>
        /// <param name="buf">字节串</param>
        /// <returns>图像</returns>
        public static System.Drawing.Image RestoreImage(byte[] buf)
        {
            System.Drawing.Image img = null;

            // A null or empty buffer gives a null image.
            if (buf != null && buf.Length > 0)
            {
                MemoryStream stream = new MemoryStream(buf);
                BinaryReader br = new BinaryReader(stream);
                // The buffer must start with the Int32 length written by StoreImage(BinaryWriter,
                // Image).
                img = RestoreImage(br);
                br.Close();
                stream.Close();
            }

            return img;
        }

        /// <summary>
        /// 存储图片到字节串
        /// </summary>
        /// <param name="image">图像</param>
        /// <returns>字节串</returns>
        public static byte[] StoreImage(System.Drawing.Image image)
        {
            MemoryStream stream = new MemoryStream();

            if (image != null)
            {
                BinaryWriter br = new BinaryWriter(stream);
                StoreImage(br, image);
                br.Close();
                stream.Close();
            }

            // A null image yields an empty array, which RestoreImage(byte[]) turns back into null;
            // ToArray still works after the stream is closed.
            return stream.ToArray();
        }

        public static System.Windows.Media.Imaging.BitmapImage BitmapToBitmapImage(System.Drawing.Image bitmap)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                // The image is re-encoded as BMP in memory to feed the BitmapImage.
                bitmap.Save(outStream, ImageFormat.Bmp);
                outStream.Position = 0;

                System.Windows.Media.Imaging.BitmapImage bitmap_image = new System.Windows.Media.Imaging.BitmapImage();
                bitmap_image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays usable after
                // the using block disposes outStream; Freeze then makes it read-only and usable
                // from other threads.
                bitmap_image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap_image.StreamSource = outStream;
                bitmap_image.EndInit();

                bitmap_image.Freeze();
                return bitmap_image;
            }
        }

        /// <summary>
        /// 保存图片至流
        /// </summary>
        /// <param name="writer">流</param>
        /// <param name="image">图像</param>
        public static void StoreImage(BinaryWriter writer, System.Drawing.Image image)
        {
            if (image != null)
            {
                // Layout: Int32 byte count, then the JPEG bytes; RestoreImage(BinaryReader) reads
                // them back in this order.
                byte[] buf = MakeBinaryFromImage(image);
                //
                writer.Write(buf.Length);
                writer.Write(buf);
            }
            else
            {
                writer.Write((int)0);
            }
        }

        /// <summary>
        /// 恢复图片从流
        /// </summary>
        /// <param name="reader">流</param>
        /// <returns>图像</returns>
        public static System.Drawing.Image RestoreImage(BinaryReader reader)
        {
            System.Drawing.Image img = null;

            int len = reader.ReadInt32();

            // A length of 0, as written for a null image, reads no bytes and returns null.
            if (len > 0)
            {
                byte[] buf = reader.ReadBytes(len);
                img = MakeImageFromBinary(buf);
            }

            return img;
        }

        /// <summary>
        /// 从图片生成字节串，使用JPEG格式
        /// </summary>
        /// <param name="image">图像</param>
        /// <returns>字节串</returns>
        private static Byte[] MakeBinaryFromImage(System.Drawing.Image image)
        {
            Byte[] buf = null;

            try
            {
                MemoryStream ms = new MemoryStream();
                // Always encodes as JPEG, so a restored image is a JPEG copy rather than the
                // original format.
                image.Save(ms, ImageFormat.Jpeg);
                buf = ms.ToArray();
            }
            catch (Exception ex)
            {
                // A failed save is logged at debug level and the method returns null.
                MelviRix.Log.LogWriter.Instance.WriteDebugLog(MelviRix.Log.EventLogEntryType.Information,
                    string.Format("Failed to store bitmap to binary stream. Message:{0}", ex.Message));
            }

            return buf;
        }

        /// <summary>
        /// 从字节串生成图片
        /// </summary>
        /// <param name="data">字节串</param>
        /// <returns>图像</returns>
        private static System.Drawing.Image MakeImageFromBinary(byte[] data)
        {
            System.Drawing.Image image = null;

            try
            {
                MemoryStream ms = new MemoryStream(data);
                // The stream is not disposed here; System.Drawing needs the source stream to stay
                // open for the lifetime of an image made by FromStream.
                image = System.Drawing.Image.FromStream(ms);
            }
            catch (Exception ex)
            {
                // Undecodable bytes are logged and give a null image rather than an exception.
                MelviRix.Log.LogWriter.Instance.WriteDebugLog(MelviRix.Log.EventLogEntryType.Information,
                    string.Format("Failed to restore bitmap from binary stream. Message:{0}", ex.Message));
            }

            return image;
        }
    }
}
