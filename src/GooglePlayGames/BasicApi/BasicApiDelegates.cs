/*
 * Two callbacks: a byte buffer transform chosen by a flag, and an invitation handler.
 */
namespace GooglePlayGames.BasicApi {
    public delegate byte[] BufferEncrypter(bool encrypt, byte[] data);

    public delegate void InvitationReceivedDelegate(GooglePlayGames.BasicApi.Multiplayer.Invitation invitation, bool shouldAutoAccept);
}
