using UnityEngine;

/// <summary>
/// Continuously rotates the assigned objects around their Z axis.
/// </summary>
public class CircleAnimation : MonoBehaviour
{
    public GameObject[] animObjects;

    void Start()
    {
    }

    void Update()
    {
        foreach (GameObject obj in animObjects)
        {
            Vector3 eulerAngles = obj.transform.eulerAngles;
            // 50 degrees per second in scaled time; stops when timeScale is zero.
            eulerAngles.z += Time.deltaTime * 50;
            obj.transform.eulerAngles = eulerAngles;

        }
    }
}
