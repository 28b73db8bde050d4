/// <summary>
/// Three handshake connection states; Closed is the first member, so it is the enum's default
/// value.
/// </summary>
public enum IbHandShakeStatus
{

    Closed,
    Connecting,
    Connected
}
