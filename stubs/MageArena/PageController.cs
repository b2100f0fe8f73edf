/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: a spell page, which casts
 * its spell prefab.
 */
using FishNet.Object;
using UnityEngine;

public class PageController : NetworkBehaviour
{
    public GameObject spellprefab;
}
