/*
 * Tilts the object toward the mouse pointer while the left button is held, around the local
 * rotation it had at Start, and eases back to that rotation once the button is released.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class CardTilt : MonoBehaviour
{
    [Header("Tilt Settings")]
    public float tiltAmount = 15f;
    public float smoothSpeed = 10f;

    private Quaternion originalRotation;
    private bool isDragging = false;

    void Start()
    {
        originalRotation = transform.localRotation;
    }

    void Update()
    {
        if (Mouse.current == null) return;

        if (Mouse.current.leftButton.wasPressedThisFrame)
            isDragging = true;

        if (Mouse.current.leftButton.wasReleasedThisFrame)
            isDragging = false;

        Quaternion targetRotation = originalRotation;

        if (isDragging)
        {
            Vector2 mousePosition = Mouse.current.position.ReadValue();

            // Maps the pointer to -1..1 across the screen: at three quarters of the width mouseX
            // is 0.5, which gives a yaw of -7.5 degrees with a tiltAmount of 15.
            float mouseX = (mousePosition.x / Screen.width) * 2f - 1f;
            float mouseY = (mousePosition.y / Screen.height) * 2f - 1f;

            targetRotation = originalRotation * Quaternion.Euler(mouseY * tiltAmount, -mouseX * tiltAmount, 0f);
        }

        transform.localRotation = Quaternion.Slerp(transform.localRotation, targetRotation, Time.deltaTime * smoothSpeed);
    }
}
