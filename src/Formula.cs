/*
 * Moves a set of 3D points so that chosen distances come close to target lengths, each distance
 * weighted, either from a point to a fixed anchor or between two points. Callers register points
 * and constraints with Formula and then call Optimize. Each iteration clears the registered
 * points' accumulated step and weight. It then lets every constraint add its correction and return
 * its weighted squared error, and moves each touched point by half its weight-averaged correction.
 * Optimize stops once the summed error drops below MIN_ERROR, and otherwise after MAX_ITERATIONS
 * rounds.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SelroBex
{
    /// <summary>
    /// Least squares optimizer: moves the position parameters so that the
    /// weighted squared errors of all value components become minimal.
    /// </summary>
    public class Formula
    {
        private const int MAX_ITERATIONS = 64;
        private const float MIN_ERROR = 0.0001f;

        private List<FormulaPositionParameterComponent> parameters = new List<FormulaPositionParameterComponent>();
        private List<FormulaValueComponent> values = new List<FormulaValueComponent>();

        public void AddParameterComponent(FormulaPositionParameterComponent parameter)
        {
            parameters.Add(parameter);
        }

        public void AddValueComponent(FormulaValueComponent value)
        {
            values.Add(value);
        }

        public void Optimize()
        {
            for (int iteration = 0; iteration < MAX_ITERATIONS; iteration++)
            {
                foreach (FormulaPositionParameterComponent parameter in parameters)
                {
                    // AddStep only adds into step and weight, so both must be cleared here, or the
                    // last iteration's corrections would be applied again.
                    parameter.step = Vector3.Zero;
                    parameter.weight = 0;
                }
                float error = 0;
                foreach (FormulaValueComponent value in values)
                    error += value.AddStep();
                if (error < MIN_ERROR)
                    return;
                // Jacobi step, halved so that parameters shared by a component do not overshoot
                foreach (FormulaPositionParameterComponent parameter in parameters)
                {
                    // A weight of zero means no constraint gave this point a correction, or every
                    // one saw a zero distance; skipping it also avoids dividing by zero.
                    if (parameter.weight > 0)
                        parameter.Set(parameter.Get() + parameter.step * (0.5f / parameter.weight));
                }
            }
        }
    }

    public class FormulaPositionParameterComponent
    {
        private Vector3 position;
        public Vector3 step;
        public float weight;

        public void Set(Vector3 position)
        {
            this.position = position;
        }

        public Vector3 Get()
        {
            return position;
        }
    }

    public abstract class FormulaValueComponent
    {
        protected float weight;
        protected float length;

        /// <summary>
        /// Adds the move that zeroes the length error from "from" to "to" to the parameter at "to", returns the weighted squared error
        /// </summary>
        protected float AddStep(Vector3 from, FormulaPositionParameterComponent to)
        {
            Vector3 direction = to.Get() - from;
            float distance = direction.Length();
            // With the point sitting on from there is no direction to move along, so the
            // constraint adds no step, no weight and no error, even when length is not zero.
            if (distance < 0.0001f)
                return 0;
            float error = distance - length;
            // Example: from at the origin, point at (3,0,0), length 1, weight 2. The distance is 3
            // and the error 2, so step gains (-4,0,0) and weight 2. Optimize then moves the point
            // by (-4,0,0) * 0.5 / 2 = (-1,0,0) to (2,0,0), halving the error, and this call
            // returns 2 * 2 * 2 = 8.
            to.step -= direction * (weight * error / distance);
            to.weight += weight;
            return weight * error * error;
        }

        public abstract float AddStep();
    }

    /// <summary>
    /// Distance of a parameter to a fixed anchor
    /// </summary>
    public class FormulaRelativePositionValueComponent : FormulaValueComponent
    {
        private FormulaPositionParameterComponent parameter;
        private Vector3 anchor;

        public FormulaRelativePositionValueComponent(FormulaPositionParameterComponent parameter, float weight)
        {
            this.parameter = parameter;
            this.weight = weight;
        }

        public void Set(Vector3 anchor, float length)
        {
            this.anchor = anchor;
            this.length = length;
        }

        public override float AddStep()
        {
            return AddStep(anchor, parameter);
        }
    }

    /// <summary>
    /// Distance between two parameters
    /// </summary>
    public class FormulaRelativePosition2ValueComponent : FormulaValueComponent
    {
        private FormulaPositionParameterComponent parameter1;
        private FormulaPositionParameterComponent parameter2;

        public FormulaRelativePosition2ValueComponent(FormulaPositionParameterComponent parameter1, FormulaPositionParameterComponent parameter2, float weight)
        {
            this.parameter1 = parameter1;
            this.parameter2 = parameter2;
            this.weight = weight;
        }

        public void Set(float length)
        {
            this.length = length;
        }

        public override float AddStep()
        {
            Vector3 position1 = parameter1.Get();
            // Both calls read positions that AddStep does not change, so the two points are pushed
            // by the same error in opposite directions; only the second error is returned, so the
            // pair counts once.
            AddStep(parameter2.Get(), parameter1);
            return AddStep(position1, parameter2);
        }
    }
}
