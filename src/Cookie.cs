/*
 * Shrinks to 95% while the left button is held over it, then restores its scale on release and
 * requests points.
 */
using UnityEngine;

public class Cookie : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {

    }

    public void OnMouseOver()
    {
        if ( Input.GetMouseButtonDown( 0 ) )
        {
            transform.localScale = (Vector3.one * 0.95f);
        }

        if ( Input.GetMouseButtonUp( 0 ) )
        {
            transform.localScale = Vector3.one;
            The.gameLogic.GetPoints();
        }
    }
}
