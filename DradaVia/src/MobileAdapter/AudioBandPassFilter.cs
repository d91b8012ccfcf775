/*
 * Filters audio samples one at a time with a second-order recursive band-pass: each output is the
 * scaled newest input minus the input two steps back, plus weighted copies of the last two
 * outputs.
 */
namespace DradaVia.MobileAdapter
{
    public class AudioBandPassFilter
    {
        static int NZEROS = 2;
        static int NPOLES = 2;
        static float GAIN = 3.193709f;
        private float[] xv = new float[NZEROS + 1];
        private float[] yv = new float[NPOLES + 1];

        public float FilterValue(float fNewValue)
        {
            xv[0] = xv[1]; xv[1] = xv[2];
            xv[2] = fNewValue / GAIN;
            yv[0] = yv[1]; yv[1] = yv[2];
            yv[2] = (float)((xv[2] - xv[0])
                         + (-0.3740876837 * yv[0])
                         + (0.2197235676 * yv[1]));
            return yv[2];
        }
    }
}
