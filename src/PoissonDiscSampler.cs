/*
 * Generates 2D points in a width by height rectangle in which no two points are closer than
 * radius, in the manner of Bridson's algorithm. All work runs in the constructor. A background
 * grid with cells of radius/√2 holds at most one point each, an active list supplies points to
 * grow from, and candidates are tested only against nearby cells. Results are returned relative to
 * the rectangle's centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMod {
    class PoissonDiscSampler {
        private float width;
        private float height;
        private float radius;
        private float radiusSq;

        private float cellSize;
        private int gridWidth;
        private int gridHeight;
        /// <summary>
        /// Row-major: the cell at column cx, row cy is grid[cy * gridWidth + cx].
        /// </summary>
        private Vector2[] grid;

        private List<Vector2> queue;
        private List<Vector2> samples = new List<Vector2>();
        // Window size for Bridson - RECOMMENDED 4
        private int k = 4;
        private int limit;

        public PoissonDiscSampler(float width, float height, float radius, int limit = int.MaxValue) {
            this.width = width;
            this.height = height;
            this.radius = radius;
            this.limit = limit;

            this.radiusSq = radius * radius;
            // A cell's diagonal equals radius, so two points in one cell would always be too
            // close. Example: width 10, height 6, radius 2 give cellSize ≈ 1.414 and an 8 by 5
            // grid of 40 cells.
            this.cellSize = radius * (float)Math.Sqrt(0.5);
            this.gridWidth = (int)Math.Ceiling(width / cellSize);
            this.gridHeight = (int)Math.Ceiling(height / cellSize);
            this.grid = new Vector2[gridWidth * gridHeight];
            // Empty cells hold a point at infinity, so no candidate is ever too close to one.
            Array.Fill(this.grid, new Vector2(float.PositiveInfinity, float.PositiveInfinity));

            this.queue = new List<Vector2>();

            generateSamples();
        }

        private void generateSamples() {
            // Add first sample in middle, error between samples < r
            sample(width / 2, height / 2);

            // limit is tested before each round, so a round that starts below it can still add up
            // to k points.
            while (queue.Count > 0 && samples.Count < limit) {
                // Pick a random active question
                int pickedIndex = UnityEngine.Random.Range(0, queue.Count);
                Vector2 pickedVector = queue[pickedIndex];

                // Generate a point around the chosen sample
                float rand = UnityEngine.Random.Range(0f, 1f);
                float margin = 0.0001f;
                bool found = false;
                for (int i = 0; i < k; i++) {
                    // k candidates sit at evenly spaced angles, rotated by one random offset per
                    // round, all at the same distance from the picked point. Every one that passes
                    // is kept, and later candidates are tested against earlier ones because sample
                    // writes the grid at once.
                    float angle = 2 * (float)Math.PI * (rand + 1.0f * i / k);
                    // The extra 0.0001 keeps a candidate's squared distance to its own parent
                    // above radiusSq despite rounding, so the strict test in isFar does not reject
                    // it.
                    float newRadius = this.radius + margin;
                    // ^ Prevents two cells adjacent to each other from being neighbors

                    float newX = pickedVector.x + newRadius * (float)Math.Cos(angle);
                    float newY = pickedVector.y + newRadius * (float)Math.Sin(angle);

                    // Check
                    if (0 <= newX && newX < width
                        && 0 <= newY && newY < height
                        && isFar(newX, newY)) {
                        sample(newX, newY);
                        found = true;
                    }
                }

                // If there were no neighbors we could add, remove last element
                // (faster than removing in middle)
                if (!found) {
                    // A point that yielded no new sample is retired by moving the last active
                    // point into its slot and shrinking the list, which reorders the active list.
                    Vector2 last = queue[queue.Count - 1];
                    if (pickedIndex < queue.Count) {
                        queue[pickedIndex] = last;
                        queue.RemoveAt(queue.Count - 1);
                    }
                }
            }
        }

        private bool isFar(float x, float y) {
            int cellX = (int)(x / cellSize);
            int cellY = (int)(y / cellSize);

            // A point within radius lies at most two cells away (radius / cellSize ≈ 1.41), so a 5
            // by 5 block around the candidate's cell, clipped to the grid, is searched; the end
            // bounds are exclusive.
            int startColumn = Math.Max(cellX - 2, 0);      // 2 = top, 3 = bottom
            int endColumn = Math.Min(cellX + 3, gridWidth);
            int startRow = Math.Max(cellY - 2, 0);
            int endRow = Math.Min(cellY + 3, gridHeight);

            for (int gridY = startRow; gridY < endRow; gridY++) {
                int gridRow = gridY * gridWidth;
                for (int gridX = startColumn; gridX < endColumn; gridX++) {
                    var sample = grid[gridRow + gridX];
                    float dx = sample.x - x;
                    float dy = sample.y - y;

                    if (dx * dx + dy * dy < radiusSq) {
                        return false;
                    }
                }
            }

            return true;
        }

        private void sample(float x, float y) {
            Vector2 vector = new Vector2(x, y);
            // Index of sample in grid array
            grid[gridWidth * (int)(y / cellSize) + (int)(x / cellSize)] = vector;
            queue.Add(vector);
            // Stored shifted by half the size, so samples range over [-width/2, width/2) by
            // [-height/2, height/2) and the first sample is (0,0).
            samples.Add(vector - new Vector2(width / 2, height / 2));
        }

        public List<Vector2> getSamples() {
            // Returns the internal list itself, so a caller that reorders it changes what later
            // calls see.
            return samples;
        }
    }
}
