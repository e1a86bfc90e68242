/* Stand-in for the game's own classes: types first declared by the skeleton; see the README. */
using UnityEngine;

