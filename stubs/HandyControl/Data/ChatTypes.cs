// Stand-in for HandyControl.Data (not the real library): the chat bubble enums. ChatMessageType is
// cast from the server's message_type, where 0 is text and 1 an image.
namespace HandyControl.Data;

public enum ChatRoleType
{
    Sender,
    Receiver
}

public enum ChatMessageType
{
    String,
    Image
}
