/*
 * Holds the NewSession setting and converts it to and from JSON text with Newtonsoft.Json. The
 * binary form is the ASCII bytes of that same JSON.
 */
using System.IO.Ports;
using Newtonsoft.Json;

namespace MelviRix.Driver
{
    public class DeviceConfig
    {
        public DeviceConfig()
        {

        }
        /// <summary>
        /// 是否新建Session继续,如果是新建Session，则原来的全部暂存丢弃.到底是丢弃，还是保留，由产品自己决定。
        /// 简单的说，对产品的运行没有影响，但是与该次驱动的运行有关。一切由产品定义，定义后形成协议。
        /// json模式
        /// </summary>
        public bool NewSession { get; set; } = true;

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public void Deserialize(string str)
        {
            // Only NewSession is copied from the parsed object into this instance.
            var c = JsonConvert.DeserializeObject<DeviceConfig>(str);
            this.NewSession = c.NewSession;
        }

        public byte[] SerializeBinary()
        {
            string str = this.Serialize();
            return System.Text.Encoding.ASCII.GetBytes(str);
        }

        public void DeserializeBinary(byte[] data)
        {
            string str = System.Text.Encoding.ASCII.GetString(data);
            Deserialize(str);
        }
    }
}
