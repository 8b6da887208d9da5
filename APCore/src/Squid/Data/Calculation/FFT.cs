/*
 * Computes the windowed power spectrum of a block of integer samples using the MathNet Fourier
 * transform. Setting Data zero-pads the samples to a power of two and resizes BlockSize, whose
 * setter rebuilds the cached window and the frequency scale. SamplingRate and MaxFreq also rebuild
 * the scale. GetMagnitudeSpectrum returns one value per FreqScale entry. Data and a non-zero
 * SamplingRate must be set first, because complexData is null until Data is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.IntegralTransforms;
using System.Numerics;
using LanleLia.Audio;
using MathNet.Numerics;

namespace LanleLia.Squid.Data.Calculation
{
    public class FFT
    {
        /// <summary>
        /// Holds the samples with zero imaginary parts, padded with zeros to blockSize.
        /// </summary>
        private List<Complex> complexData;
        private double[] freqScale;
        private double maxFreq;
        /// <summary>
        /// Index of the last bin kept in freqScale and in the spectrum.
        /// </summary>
        private int maxFreqIndex;
        private int samplingRate;
        private WindowType windowType;
        private int blockSize;
        private double[] windowValues;

        public WindowType WindowType
        {
            get { return windowType; }
            set
            {
                if (windowType != value)
                {
                    windowType = value;
                    PreComputeWindow();
                }
                    
            }
        }

        public int BlockSize
        {
            get { return blockSize; }
            set 
            {
                if (blockSize != value)
                {
                    blockSize = value;
                    PreComputeWindow();
                    UpdateFreqScale();
                }
                   
            }
        }

        public int SamplingRate
        {
            get { return samplingRate; }
            set 
            {
                if (samplingRate != value)
                {
                    samplingRate = value;
                    UpdateFreqScale();
                }
                   
            }
        }

        public int[] Data
        {
            set {
                // The block becomes the smallest power of two, at least 2, that is not below the
                // sample count. Assigning it through BlockSize rebuilds the window and the scale.
                int nextDyaticNum = FindNextDyatic(value.Length);
                if(BlockSize != nextDyaticNum)
                {
                    BlockSize = nextDyaticNum;
                }
                complexData = new List<Complex>();
                foreach (int i in value)
                {
                    complexData.Add(new Complex(i, 0));
                }
                // For example, 3000 samples get 1096 zero values to reach 4096.
                if(nextDyaticNum > complexData.Count)
                {
                    complexData.AddRange(new Complex[nextDyaticNum - complexData.Count]);
                }
            }
        }

        public double[] FreqScale
        {
            get { return freqScale; }
        }

        public double MaxFreq
        {
            get { return maxFreq; }
            set
            {
                if (maxFreq != value)
                {
                    maxFreq = value;
                    UpdateFreqScale();
                }
                else
                {
                    maxFreq = value;
                }
            }
        }

        public FFT()
        {
            WindowType = WindowType.BlackmanHarris;
            BlockSize = 4096;
            freqScale = new double[0];
        }

        public FFT(WindowType window, int samplingRate, int[] data)
        {
            WindowType = window;
            BlockSize = 4096;
            SamplingRate = samplingRate;
            Data = data;
        }

        private int FindNextDyatic(int num)
        {
            int power = 1;
            // The search starts at 2^1, so 1 gives 2, 3000 gives 4096 and 4096 stays 4096.
            while(Math.Pow(2,power) < num)
            {
                power++;
            }
            return (int)Math.Pow(2, power);
        }

        private void UpdateFreqScale()
        {
            if(blockSize > 0 && samplingRate != 0)
            {
                List<double> scale = new List<double>(Fourier.FrequencyScale(blockSize, samplingRate));
                if(maxFreq == 0)
                {
                    // A zero cutoff keeps bins 0 through Count/2.
                    maxFreqIndex = scale.Count / 2;
                }
                else
                {
                    maxFreqIndex = 0;
                    if(maxFreq >= scale.Max())
                    {
                        maxFreqIndex = scale.Count / 2;
                    }
                    else {
                        // Keeps the last bin below maxFreq. At block 4096 and rate 48000 the bins
                        // are 11.71875 apart, so maxFreq 1000 first meets index 86 (≈1007.8) and
                        // keeps index 85 (≈996.1).
                        for(int i = 0; i < scale.Count / 2 + 1; i++)
                        {
                            if (scale[i] >= maxFreq)
                            {
                                maxFreqIndex = i - 1;
                                break;
                            }
                        }
                    }
                }
                // maxFreq snaps to the kept bin, so after the first update it is no longer 0.
                // Later changes to the block size or rate then cut at that snapped value instead
                // of at the half point.
                maxFreq = scale[maxFreqIndex];
                freqScale = scale.GetRange(0, maxFreqIndex + 1).ToArray();
            }
            else
            {
                freqScale = new double[0];
                maxFreqIndex = 0;
            }
        }

        private void PreComputeWindow()
        {
            if (blockSize != 0)
            {
                // Caches one AudioTools.Window coefficient per index, so each spectrum call only
                // needs to multiply.
                windowValues = new double[blockSize];
                for (int i = 0; i < windowValues.Length; i++)
                {
                    windowValues[i] = AudioTools.Window(windowType, i, blockSize);
                }
            }
            else
            {
                windowValues = new double[0];
            }
        }

        public double[] GetMagnitudeSpectrum()
        {

            // If BlockSize changes after Data is set, the counts stop matching and an empty array
            // is returned.
            if(complexData.Count > 0 && SamplingRate != 0 && complexData.Count == blockSize)
            {
                Complex[] data = new Complex[complexData.Count];
                for (int i = 0; i < complexData.Count; i++)
                {
                    // Only the real part is windowed, because Data always sets the imaginary parts
                    // to zero.
                    data[i] = (Complex)(complexData[i].Real * windowValues[i]);
                }
                // Transforms the copy in place, so complexData is left unchanged.
                Fourier.Forward(data);
                double[] ret = new double[this.freqScale.Length];
                for (int i = 0; i < ret.Length; i++)
                {
                    // Stores the squared magnitude of each bin from 0 through maxFreqIndex.
                    ret[i] = data[i].MagnitudeSquared();
                }
                return ret;
            }
            else
            {
                return new double[0];
            }
        }
    }
}
