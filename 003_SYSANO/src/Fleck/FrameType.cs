/*
 * Names the WebSocket frame opcodes, each stored in a single byte.
 */
namespace Fleck
{
    public enum FrameType : byte
    {
        Continuation = 0,
        Text = 1,
        Binary = 2,
        Close = 8,
        Ping = 9,
        Pong = 10
    }
}
