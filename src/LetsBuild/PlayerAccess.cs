/*
 * Gives the rest of the plugin direct access to private members of the player. FieldRef accessors
 * read and write private Player fields by reference, covering the placement ghost and status, the
 * build piece table, the placement ray masks and rotation. Delegates are bound once to private
 * Player and Humanoid methods and exposed through public wrappers.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace LetsBuild;

internal static class PlayerAccess
{
    /// <summary>
    /// The string names must match the private Player fields exactly, type included, since each
    /// accessor is bound to the field it names.
    /// </summary>
    public static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    public static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
    public static readonly AccessTools.FieldRef<Player, PieceTable> BuildPieces =
        AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");
    public static readonly AccessTools.FieldRef<Player, int> PlaceRayMask =
        AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
    public static readonly AccessTools.FieldRef<Player, int> PlaceWaterRayMask =
        AccessTools.FieldRefAccess<Player, int>("m_placeWaterRayMask");
    public static readonly AccessTools.FieldRef<Player, float> RotationDegrees =
        AccessTools.FieldRefAccess<Player, float>("m_placeRotationDegrees");
    public static readonly AccessTools.FieldRef<Player, int> Rotation =
        AccessTools.FieldRefAccess<Player, int>("m_placeRotation");

    /// <summary>
    /// nameof yields this class's own wrapper name, GetBuildStamina, which is also the method
    /// looked up on Player; renaming the wrapper changes the lookup.
    /// </summary>
    private static readonly Func<Player, float> BuildStamina =
        AccessTools.MethodDelegate<Func<Player, float>>(AccessTools.Method(typeof(Player), nameof(GetBuildStamina)));
    private static readonly Func<Player, ItemDrop.ItemData, float> PlaceDurability =
        AccessTools.MethodDelegate<Func<Player, ItemDrop.ItemData, float>>(
            AccessTools.Method(typeof(Player), nameof(GetPlaceDurability)));
    private static readonly Func<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
            AccessTools.Method(typeof(Humanoid), "GetRightItem"));

    public static float GetBuildStamina(Player player) => BuildStamina(player);
    public static float GetPlaceDurability(Player player, ItemDrop.ItemData tool) => PlaceDurability(player, tool);
    public static ItemDrop.ItemData GetRightItem(Player player) => RightItem(player);

    /// <summary>
    /// Null outside place mode, so callers need not check InPlaceMode themselves.
    /// </summary>
    public static Piece? SelectedPiece(Player player) => player.InPlaceMode() ? player.GetSelectedPiece() : null;
}
