/*
 * A base64 string plus its MIME type string, on top of property blob representations.
 */
namespace Almetia.Core.Model
{
    public interface IBase64Able : IPropertyBlobRepresentable
    {
        string Base64Data { get; set; }
        string MimeType { get; set; }
    }
}
