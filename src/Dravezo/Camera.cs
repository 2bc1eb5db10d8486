/*
 * Keeps a left-handed look-at view matrix for a camera defined by a position and a target point.
 * Every change through the constructor, either property setter or Move recomputes the matrix at
 * once, so ViewMatrix always matches the current pair.
 */
using System;
using SlimDX;

namespace Solnevex.Dravezo
{
    public class Camera
    {
        private Vector3 position, target;
        private Matrix viewMatrix;

        public Camera(float x, float y, float z, float tx, float ty, float tz)
        {
            position = new Vector3(x, y, z);
            target = new Vector3(tx, ty, tz);
            CalculateViewMatrix();
        }

        public Vector3 Position { 
            get { return position; }
            set
            {
                position = value;
                CalculateViewMatrix();
            }
        }
        public Vector3 Target {
            get { return target; }
            set
            {
                target = value;
                CalculateViewMatrix();
            }
        }
        public Matrix ViewMatrix { get { return viewMatrix; } }

        /// <summary>
        /// Shifts position and target by the same offset, so the camera pans without turning; for
        /// example moving by (0,0,5) from (0,10,-10) looking at the origin ends at (0,10,-5)
        /// looking at (0,0,5).
        /// </summary>
        public void Move(float x, float y, float z)
        {
            position.X += x;
            position.Y += y;
            position.Z += z;
            target.X += x;
            target.Y += y;
            target.Z += z;
            CalculateViewMatrix();
        }

        public void Move(Vector3 movement)
        {
            position += movement;
            target += movement;
            CalculateViewMatrix();
        }

        private void CalculateViewMatrix()
        {
            SlimDX.Vector3 camera = new SlimDX.Vector3(position.X, position.Y, position.Z);
            SlimDX.Vector3 target = new SlimDX.Vector3(this.target.X, this.target.Y, this.target.Z);
            // Y is up, so any view that is not straight up or down stays level.
            viewMatrix = SlimDX.Matrix.LookAtLH(camera, target, new SlimDX.Vector3(0, 1, 0));
        }
    }
}
