/*
 * Immutable record of a publication's model id, endpoint, owner, fingerprint, display name,
 * content type and uploaded byte count. It can only be built inside the assembly, and the
 * constructor checks the model id against the transport's id pattern before it stores any field.
 */
using System.Text.RegularExpressions;
using DalvaLia.Transport;

namespace DalvaLia.Publishing;

public sealed class PublicationRecovery
{
    private readonly string _modelId;
    private readonly string _endpoint;
    private readonly string _owner;
    private readonly string _fingerprint;
    private readonly string _displayName;
    private readonly string _contentType;
    private readonly long _uploadedBytes;
    public string ModelId => _modelId;
    public string Endpoint => _endpoint;
    public string Owner => _owner;
    public string Fingerprint => _fingerprint;
    public string DisplayName => _displayName;
    public string ContentType => _contentType;
    public long UploadedBytes => _uploadedBytes;

    internal PublicationRecovery(string modelId, string endpoint, string owner, string fingerprint, string displayName, string contentType, long uploadedBytes)
    {
        // A null id becomes an empty string, so the pattern alone decides instead of Regex.IsMatch
        // throwing on null. The other arguments are stored without checks.
        if (!Regex.IsMatch(modelId ?? "", ModelTransport.IdPattern))
        {
            throw new PublishException("Ⱗℨ৹ङ৳ସ৳௹᚜ஒڣૠ஝۴transport returned an invalid model identifier.");
        }
        _modelId = modelId;
        _endpoint = endpoint;
        _owner = owner;
        _fingerprint = fingerprint;
        _displayName = displayName;
        _contentType = contentType;
        _uploadedBytes = uploadedBytes;
    }
}
