/*
 * Keeps GroundlessGhost.PlayerQuery counting open ground queries for characters that do not keep
 * ground; Enter and Exit must be paired, and Exit never lets the count go below zero.
 */
using DontTouchTheGround.HotGround;

namespace DontTouchTheGround.Patches;

internal static class GroundlessQueryScope
{
    public static void Enter(Character character)
    {
        if (!GroundlessGhost.Any || character == null || GroundlessGhost.KeepsGround(character))
        {
            return;
        }

        GroundlessGhost.PlayerQuery++;
    }

    public static void Exit(Character character)
    {
        if (!GroundlessGhost.Any || character == null || GroundlessGhost.KeepsGround(character) || GroundlessGhost.PlayerQuery <= 0)
        {
            return;
        }

        GroundlessGhost.PlayerQuery--;
    }
}
