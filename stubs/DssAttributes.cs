// Stand-in for Microsoft.Dss.Core.Attributes (DSS of Microsoft Robotics Developer Studio 4):
// the two serialization markers that the entities carry.
using System;

namespace Microsoft.Dss.Core.Attributes
{
    [AttributeUsage(AttributeTargets.All)]
    public class DataContractAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public class DataMemberAttribute : Attribute
    {
    }
}
