/*
 * Plain data holders: Command carries identifier, key, name, code and Base64 strings and shows its
 * Name in lists, and Device records a MAC, IP and prefix.
 */
namespace Broadlink.NET
{
    public class Command
    {
        public string ID { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Base64 { get; set; }

        public override string ToString() => Name;
    }


    public class Device
    {
        public string MacAddress { get; set; }
        public string IpAddress { get; set; }
        public string Prefix { get; set; }
    }

}
