// Stand-in for the Windows Mobile Broadband API's COM class MbnApi.MbnInterfaceManager: the
// mobile broadband interfaces are the files in $STUB_DIR/mbn/, each named by its InterfaceID and
// holding Model= and ReadyState= lines.
using System;
using System.Collections.Generic;
using Stubs;

namespace MbnApi
{
    public class MbnInterfaceManager : IMbnInterfaceManager
    {
        public void ReservedSlot1()
        {
            throw new NotSupportedException();
        }

        public Array GetInterfaces()
        {
            var interfaces = new List<IMbnInterface>();
            foreach (var file in StubFolder.readFolder("mbn"))
            {
                interfaces.Add(new MbnInterface(file.Key, file.Value));
            }
            return interfaces.ToArray();
        }
    }

    internal class MbnInterface : IMbnInterface
    {
        private readonly Dictionary<string, string> properties;

        public MbnInterface(string interfaceID, Dictionary<string, string> properties)
        {
            InterfaceID = interfaceID;
            this.properties = properties;
        }

        public string InterfaceID { get; }

        public MBN_INTERFACE_CAPS GetInterfaceCapability()
        {
            properties.TryGetValue("Model", out string model);
            return new MBN_INTERFACE_CAPS { model = model };
        }

        public void ReservedSlot1()
        {
            throw new NotSupportedException();
        }

        public MBN_READY_STATE GetReadyState()
        {
            return (MBN_READY_STATE)Enum.Parse(typeof(MBN_READY_STATE), properties["ReadyState"]);
        }
    }
}
