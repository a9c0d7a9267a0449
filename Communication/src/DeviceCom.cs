/*
 * Records one BACnet device as serializable fields, the element type of the configuration's
 * Devices array. ComOpen uses Address and IP of the first device whose Marked is true.
 */
using System;

using BACnet;

namespace Communication
{
    [Serializable]
    public class DeviceCom
    {
        public bool Marked;
        public uint Instance;
        public string Name;
        public string Firmware;
        public string Model;
        public string Software;
        public string Description;
        public BACNET_ADDRESS Address;
        public string IP;

        public DeviceCom(bool marked, uint instance, string name, string firmware, string model,
            string software, string description, BACNET_ADDRESS address, string ip)
        {
            Marked = marked;
            Instance = instance;
            Name = name;
            Firmware = firmware;
            Model = model;
            Software = software;
            Description = description;
            Address = address;
            IP = ip;
        }

        /// <summary>
        /// Refreshes only the descriptive text, leaving Marked, Instance, Address and IP as they
        /// were.
        /// </summary>
        public void Update(string name, string firmware, string model, string software, string description)
        {
            Name = name;
            Firmware = firmware;
            Model = model;
            Software = software;
            Description = description;
        }
    }
}
