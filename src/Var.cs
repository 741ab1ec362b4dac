/*
 * Exposes static score, starting at 0, and constant scorePerClick, 1.
 */
using UnityEngine;
using UnityEngine.UI;

public class Var : MonoBehaviour
{
    public static int score = 0;
    public const int scorePerClick = 1;

    void Start()
    {
    }

    void Update()
    {

    }
}
