/*
 * Exposes an RvmSourceVmImage's encoding, type and data as JSON fields. When no image is wrapped,
 * each getter returns null instead of throwing, so a missing icon serializes as nulls. The setters
 * write straight to the wrapped image.
 */
using Newtonsoft.Json;
using Ralsalia.Management.Common;

namespace Web.Management.Models.Rvm.Ver1_0
{
  [JsonObject(MemberSerialization.OptIn)]
  public class RvmSourceVmImageWrapper : BaseRvmWrapper<RvmSourceVmImage>
  {
    public RvmSourceVmImageWrapper(RvmSourceVmImage image): base(image)
    {
    }

    public RvmSourceVmImageWrapper()
    {
    }

    [JsonProperty("binaryEncoding")]
    public string BinaryEncoding
    {
      get
      {
        return wrapped != null ? wrapped.BinaryEncoding : null;
      }
      set { wrapped.BinaryEncoding = value; }
    }

    [JsonProperty("type")]
    public string ImageType
    {
      get
      {
        return wrapped != null ? wrapped.ImageType : null;
      }
      set { wrapped.ImageType = value; }
    }

    [JsonProperty("imgData")]
    public string ImageData
    {
      get
      {
        return wrapped != null ? wrapped.ImageData : null;
      }
      set { wrapped.ImageData = value; }
    }
  }
}
