using UnityEngine;

public class Rotation : MonoBehaviour
{
    public float rotationSpeed = 25;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        // Spins only during gameplay, at rotationSpeed degrees per second around Z.
        if (GameLogic.gameState == GameState.GamePlay)
        {
            transform.Rotate(new Vector3(0, 0, rotationSpeed * Time.deltaTime));
        }
    }
}
