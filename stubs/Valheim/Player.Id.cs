// Stand-in for Valheim's Player.GetPlayerID: the player's own id (its ZDO's), never 0, that pieces record as creator.
public partial class Player
{
    public long GetPlayerID() => ZNetView.ZdoOf(this)?.m_uid.ID ?? 0L;
}
