/*
 * Turns the live spectrum of an AudioSource into one of five shader-driven visuals, drawn into a
 * RenderTexture every frame while the source plays. Initialize must run first: it fixes the mode,
 * source, target texture and material, and for the Orbs mode it seeds the satellite positions.
 * Each frame Update sends control to one mode method. That method refills the shared 64-bin
 * spectrum buffer, smooths chosen bands into per-mode fields that persist across frames, writes
 * the results to material properties and blits the material into the texture. The component
 * destroys the material and texture it was given when it is itself destroyed.
 */
using System;
using UnityEngine;

namespace sPEAKer.Scripts
{
    public class AudioVisualizer : MonoBehaviour
    {
        #region Variables

        private AudioSource audioSource;
        /// <summary>
        /// Set only by Initialize and used to pick the single update method Update runs; a value
        /// not handled in Update's switch draws nothing.
        /// </summary>
        private VisualizerType type;

        // --- Shared Resources ---
        private RenderTexture renderTexture;
        private Material displayMat;

        /// <summary>
        /// 64 is the smallest buffer size Unity's GetSpectrumData accepts. Every mode refills and
        /// reads this one array, and bin 0 is the lowest frequency.
        /// </summary>
        private float[] spectrumData = new float[64];
        
        // --- Bars ---
        private const int numBars = 24;
        /// <summary>
        /// Bar heights, clamped to 0..1, rebuilt every frame and sent as _Bars.
        /// </summary>
        private float[] shaderBarData = new float[numBars];
        /// <summary>
        /// Peak markers for each bar: a marker jumps straight to a higher bar and otherwise falls
        /// by 0.15 per second, in bar-height units.
        /// </summary>
        private float[] barPeaks = new float[numBars];
        /// <summary>
        /// Attack/release envelope for each bar, in raw spectrum units before the 3x and
        /// orbIntensity gain is applied.
        /// </summary>
        private float[] smoothedSpectrum = new float[numBars];

        // --- Orbs ---
        private const float smoothing = 0.15f;
        /// <summary>
        /// Overall gain used by every mode, not only Orbs: it scales bar heights, orb radii and
        /// drift, waveform levels, star pulse and the poly heartbeat.
        /// </summary>
        public float orbIntensity = 2.5f;
        /// <summary>
        /// Index 0 holds the core orb's smoothed bass level; indices 1-8 hold the eight satellites'
        /// levels.
        /// </summary>
        float[] circleSmoothed = new float[9];
        /// <summary>
        /// Satellite offsets in pixels from the centre of a 960x540 canvas, converted to 0..1
        /// shader coordinates each frame.
        /// </summary>
        Vector2[] satellitePositions = new Vector2[8];
        /// <summary>
        /// Velocity of each satellite in pixels per second, nudged at random each frame and capped
        /// at 15 * orbIntensity.
        /// </summary>
        Vector2[] satelliteDrift = new Vector2[8];

        // --- Waveform ---
        private float smoothBass = 0, smoothMid = 0, smoothMean = 0;
        /// <summary>
        /// Bass envelope for the waveform: it jumps straight to a louder kick and then glides down
        /// by 10% of the gap per frame.
        /// </summary>
        private float bassImpact;

        // --- Star ---
        private float smoothedPulseStar = 0f;
        private float smoothedShimmerStar = 0f;
        /// <summary>
        /// Both angles accumulate without wrapping and turn in opposite directions.
        /// </summary>
        private float starRotation = 0f;
        private float bgRotation = 0f;

        // --- Poly ---
        private Vector4[] orbData = new Vector4[9];
        /// <summary>
        /// Colours for the same nine orbs as orbData, which holds x, y and radius; slot 0 is the
        /// core.
        /// </summary>
        private Vector4[] orbColors = new Vector4[9];
        /// <summary>
        /// Heartbeat brightness for the Poly mode, kept in 0..1.
        /// </summary>
        private float heartbeatAlpha = 0f;
        /// <summary>
        /// Heartbeat fall in units per second; at 2.2 a full flash of 1.0 fades out in about 0.45
        /// s.
        /// </summary>
        public float polyDecaySpeed = 2.2f;
        public float polyPulseSensitivity = 10.0f;
        public float polyGlowBoost = 0.5f;
        /// <summary>
        /// Animation clock for the Poly shader; it runs faster when the long-run kick average is
        /// high.
        /// </summary>
        private float polyBaseTime = 0f;
        private float avgKickEnergy = 0f;
        
        // --- IDs ---
        private static readonly int OrbsID = Shader.PropertyToID("_Orbs");
        private static readonly int ColorsID = Shader.PropertyToID("_Colors");

        /// <summary>
        /// Cached property IDs used by the Star mode; the Waveform and Poly modes set their
        /// properties by name.
        /// </summary>
        private static readonly int PulseID = Shader.PropertyToID("_AudioPulse");
        private static readonly int HighFreqID = Shader.PropertyToID("_HighFreq");
        private static readonly int StarRotID = Shader.PropertyToID("_StarRot");
        private static readonly int BGRotID = Shader.PropertyToID("_BGRot");
        #endregion
        /// <summary>
        /// Replaces the mode, source, target and material. The Orbs case places all eight
        /// satellites evenly on a 250-pixel ring, each with a random starting velocity in -1..1 per
        /// axis.
        /// </summary>
        public void Initialize(AudioSource source, RenderTexture rt, VisualizerType visualizerType, Material mat)
        {
            audioSource = source;
            renderTexture = rt;
            
            type = visualizerType;
            displayMat = mat;
            
            switch (type)
            {
                case VisualizerType.Orbs:
                    circleSmoothed = new float[9];
                    satellitePositions = new Vector2[8];
                    satelliteDrift = new Vector2[8];
                    for(int i = 0; i < 8; i++) {
                        float a = i / 8.0f * Mathf.PI * 2;
                        satellitePositions[i] = new Vector2(Mathf.Cos(a) * 250, Mathf.Sin(a) * 250);
                        satelliteDrift[i] = new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
                    }
                    break;
            }
        }

        /// <summary>
        /// Swaps only the input. Every smoothed envelope carries over, so the visual eases from the
        /// old source's levels to the new one's.
        /// </summary>
        public void SwitchAudioSource(AudioSource newSource)
        {
            audioSource = newSource;
        }

        void Update()
        {
            // Nothing is drawn while the source is paused or stopped. The texture keeps its last
            // frame, and every envelope freezes rather than decays.
            if (audioSource == null || !audioSource.isPlaying)
                return;
            
            switch (type)
            {
                case VisualizerType.FrequencyBars:
                    UpdateFrequencyBars();
                    break;
                case VisualizerType.Orbs:
                    UpdateOrbs();
                    break;
                case VisualizerType.Waveform:
                    UpdateWaveform();
                    break;
                case VisualizerType.Star:
                    UpdateStar();
                    break;
                case VisualizerType.Poly:
                    UpdatePoly();
                    break;
            }
        }

        void OnDestroy()
        {
            // These are the material and texture handed to Initialize, so the caller must not
            // reuse them once this component is gone.
            if (displayMat != null) Destroy(displayMat);
            if (renderTexture != null) { renderTexture.Release(); Destroy(renderTexture); }
        }

        void UpdateFrequencyBars()
        {
            audioSource.GetSpectrumData(spectrumData, 0, FFTWindow.Blackman);

            for (int i = 0; i < numBars; i++)
            {
                float val;
                // Lower bars map one bin each, upper bars average two bins
                if (i < 16)
                {
                    // Gain rises with the bar index to lift the weaker high bands: bar 0 gets x1,
                    // bar 15 gets x13 and bar 23 gets x19.4.
                    val = spectrumData[i] * (1f + i * 0.8f);
                }
                else
                {
                    // Bars 16-23 read the bin pairs 16-17 up to 30-31, so bins 32-63 never reach
                    // the display.
                    int specIndex = 16 + (i - 16) * 2;
                    val = (spectrumData[specIndex] + spectrumData[specIndex + 1]) / 2f;
                    val *= (1f + i * 0.8f);
                }

                // Dynamic smoothing values: Attack vs Release
                if (val > smoothedSpectrum[i])
                    smoothedSpectrum[i] = Mathf.Lerp(smoothedSpectrum[i], val, 0.3f); // Quick attack
                else
                    smoothedSpectrum[i] = Mathf.Lerp(smoothedSpectrum[i], val, 0.05f); // Smooth release

                // Example: a smoothed value of 0.05 at orbIntensity 2.5 gives 0.05*3*2.5 = 0.375.
                float h = Mathf.Clamp01(smoothedSpectrum[i] * 3f * orbIntensity);
                shaderBarData[i] = h;

                // Peak hovering bars
                if (h > barPeaks[i])
                    barPeaks[i] = h;
                else
                    barPeaks[i] -= smoothing * Time.deltaTime;
            }

            displayMat.SetFloatArray("_Bars", shaderBarData);
            displayMat.SetFloatArray("_Peaks", barPeaks);
            Graphics.Blit(null, renderTexture, displayMat);
        }

        /// <summary>
        /// Unlike the other modes, this one builds its own material from the asset bundle when none
        /// was given. If the shader is missing, it draws nothing that frame.
        /// </summary>
        void UpdateOrbs()
        {
            // Base radii in pixels, scaled against a height of 540
            int[] baseRadii = new int[]{45, 55, 40, 60, 50, 45, 55, 48};

            if (displayMat == null)
            {
                Shader shader = Plugin.Bundle.LoadAsset<Shader>("OrbVisualizer");
                if (shader != null)
                {
                    displayMat = new Material(shader);
                    Vector4[] initBase = new Vector4[9];
                    // Radii are divided by the 540-pixel canvas height, which gives the core a
                    // resting radius of about 0.22.
                    initBase[0] = new Vector4(120f / 540f, 0f, 0f, 0f);
                    for (int i = 0; i < 8; i++)
                    {
                        initBase[i + 1] = new Vector4(baseRadii[i] / 540f, 0f, 0f, 0f);
                    }
                    displayMat.SetVectorArray("_BaseRadius", initBase);
                }
                else return;
            }

            audioSource.GetSpectrumData(spectrumData, 0, FFTWindow.Blackman);

            // Core Orb: Bass Bins 0 - 3
            float coreRaw = (spectrumData[0] + spectrumData[1] + spectrumData[2] + spectrumData[3]) / 4f;
            // Here and in the other modes, Lerp factors are applied once per frame, so how fast
            // the visual responds depends on the frame rate.
            circleSmoothed[0] = Mathf.Lerp(circleSmoothed[0], coreRaw, smoothing);
            // Example: a smoothed level of 0.02 at orbIntensity 2.5 gives 120 + 0.02*2500*2.5 =
            // 245 px, or about 0.45 in shader units.
            float coreRadiusPx = Mathf.Clamp(120f + (circleSmoothed[0] * 2500f * orbIntensity), 120f, 600f); 
            
            orbData[0] = new Vector4(0.5f, 0.5f, coreRadiusPx / 540f, 0f);
            orbColors[0] = new Color(1.0f, 0.3f, 0.2f);

            for (int i = 0; i < 8; i++)
            {
                // Satellites sample spread-out bins
                int idx = 4 + i * 7; // 4, 11, 18, 25, 32, 39, 46, 53
                if (idx >= 64) idx = 63; 
                
                float raw = spectrumData[idx];
                
                // Per-satellite sensitivity multipliers (3.0x up to 11.75x)
                float satelliteGain = 3f + (i / 8f) * 10f;
                raw *= satelliteGain;

                circleSmoothed[i + 1] = Mathf.Lerp(circleSmoothed[i + 1], raw, smoothing);

                // Dynamic kinetic drift: Orbs move faster when energized
                float speedFactor = 1f + (circleSmoothed[i + 1] * 10f); 
                // The random push is multiplied by speedFactor, so a satellite at a smoothed level
                // of 0.1 jitters twice as hard as a silent one.
                satelliteDrift[i] += new Vector2(UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(-2f, 2f)) * Time.deltaTime * 100f * orbIntensity * speedFactor;
                satelliteDrift[i] = Vector2.ClampMagnitude(satelliteDrift[i], 15f * orbIntensity);
                satellitePositions[i] += satelliteDrift[i] * Time.deltaTime;

                // Satellites are pulled toward a 300-pixel ring, which is wider than the 250-pixel
                // ring they start on.
                float a = i / 8.0f * Mathf.PI * 2;
                Vector2 target = new Vector2(Mathf.Cos(a) * 300f, Mathf.Sin(a) * 300f);
                Vector2 diff = target - satellitePositions[i];
                float m = diff.magnitude;
                float maxRadius = 250f * orbIntensity;
                
                // Beyond 250 * orbIntensity pixels, the pull is a constant 350 * orbIntensity
                // px/s. Inside that distance the pull is proportional to the distance, so
                // satellites settle gently.
                if (m > maxRadius)
                    satellitePositions[i] += diff.normalized * Time.deltaTime * 350f * orbIntensity; // Strong snap back to prevent off-canvas clipping
                else
                    satellitePositions[i] += diff * Time.deltaTime * 0.4f * orbIntensity;

                // Maps pixel offsets around the centre of a 960x540 canvas to 0..1. x uses the
                // width and y the height, while radii use the height only.
                float shaderX = (480f + satellitePositions[i].x) / 960f;
                float shaderY = (270f + satellitePositions[i].y) / 540f;
                
                // The radius never drops below the satellite's base size and is capped at 300 px.
                float satelliteRadiusPx = Mathf.Clamp(baseRadii[i] + (circleSmoothed[i + 1] * 1200f * orbIntensity), baseRadii[i], 300f); 
                float shaderR = satelliteRadiusPx / 540f;

                orbData[i + 1] = new Vector4(shaderX, shaderY, shaderR, 0f);

                // First satellite green, the rest a gradient from Cyan to Magenta
                if (i == 0)
                {
                    orbColors[i + 1] = new Color(0.22f, 1f, 0.08f); 
                }
                else
                {
                    // Satellite 1 gets pure cyan (t = 0) and satellite 7 pure magenta (t = 1).
                    float t = (i - 1) / 7f;
                    orbColors[i + 1] = Color.Lerp(Color.cyan, new Color(1f, 0f, 1f), t);
                }
            }

            displayMat.SetVectorArray(OrbsID, orbData);
            displayMat.SetVectorArray(ColorsID, orbColors);
            Graphics.Blit(null, renderTexture, displayMat);
        }

        /// <summary>
        /// Drives three shader levels: a bass envelope with instant attack, plus mid and high-band
        /// averages that rise by 0.25 and fall by 0.15 of the gap per frame.
        /// </summary>
        void UpdateWaveform()
        {
            audioSource.GetSpectrumData(spectrumData, 0, FFTWindow.Blackman);

            // Bass: bins 0-1
            float kickAvg = (spectrumData[0] + spectrumData[1]) / 2f;
            
            float kickRaw = kickAvg * 0.7f; 

            // Mid: bins 8-9
            float midRaw = (spectrumData[8] + spectrumData[9]) / 2f;

            // Mean of bins 10-63
            float meanSum = 0f;
            for (int i = 10; i < 64; i++) meanSum += spectrumData[i]; 
            // Bins 10 through 63 make 54 bins, hence the divisor.
            float meanRaw = meanSum / 54f;

            float attackSpeed = 0.25f;
            float decaySpeed = smoothing;

            if (kickRaw > bassImpact) {
                bassImpact = kickRaw; 
            }
            else {
                bassImpact = Mathf.Lerp(bassImpact, kickRaw, 0.1f); // Glide-down envelope
            }

            smoothMid = midRaw > smoothMid 
                ? Mathf.Lerp(smoothMid, midRaw, attackSpeed) 
                : Mathf.Lerp(smoothMid, midRaw, decaySpeed);

            smoothMean = meanRaw > smoothMean 
                ? Mathf.Lerp(smoothMean, meanRaw, attackSpeed) 
                : Mathf.Lerp(smoothMean, meanRaw, decaySpeed);

            // Each band gets its own fixed gain before orbIntensity, and the shader receives these
            // scaled levels rather than raw spectrum values.
            displayMat.SetFloat("_BassFreq", bassImpact * 25.0f * orbIntensity);
            displayMat.SetFloat("_MidFreq", smoothMid * 35.0f * orbIntensity);
            displayMat.SetFloat("_MeanFreq", smoothMean * 50.0f * orbIntensity);

            Graphics.Blit(null, renderTexture, displayMat);
        }

        /// <summary>
        /// Bass bins 0-7 set a pulse and bins 8-15 a shimmer. Both ease toward their targets and
        /// also set the two spin rates.
        /// </summary>
        void UpdateStar()
        {
            audioSource.GetSpectrumData(spectrumData, 0, FFTWindow.Blackman);

            // Bass (Bins 0-7): Pulse
            float sumLow = 0f;
            for (int j = 0; j < 8; j++)
                sumLow += spectrumData[j];
            
            float avgLow = sumLow / 8f;
            
            // Mid (Bins 8-15): Shimmer
            float sumMid = 0f;
            for (int j = 8; j < 16; j++)
                sumMid += spectrumData[j];
            
            float avgMid = sumMid / 8f;

            float pulseTarget = avgLow * 18.0f * orbIntensity;
            float shimmerTarget = avgMid * 60.0f * orbIntensity;

            smoothedPulseStar = Mathf.Lerp(smoothedPulseStar, pulseTarget, smoothing);
            smoothedShimmerStar = Mathf.Lerp(smoothedShimmerStar, shimmerTarget, smoothing);

            // Dual layer speeds
            bgRotation -= (0.05f + smoothedPulseStar * smoothing) * Time.deltaTime;
            // Example: a shimmer of 1 spins the star at 0.5 + 4.5 = 5 units per second, while a
            // pulse of 1 turns the background at 0.05 + 0.15 = 0.2.
            starRotation += (0.5f + smoothedShimmerStar * 4.5f) * Time.deltaTime;

            // Send to shader
            displayMat.SetFloat(PulseID, smoothedPulseStar);
            displayMat.SetFloat(HighFreqID, smoothedShimmerStar);
            displayMat.SetFloat(StarRotID, starRotation);
            displayMat.SetFloat(BGRotID, bgRotation);

            Graphics.Blit(null, renderTexture, displayMat);
        }

        /// <summary>
        /// Uses bin 1 alone as the kick signal. From it come a flash that rises instantly and falls
        /// linearly, and a clock whose speed follows a slow kick average.
        /// </summary>
        void UpdatePoly()
        {
            audioSource.GetSpectrumData(spectrumData, 0, FFTWindow.Blackman);

            // Kick energy taken from a single low bin
            float kickEnergy = spectrumData[1];

            // Heartbeat driven directly by the spectral punch
            float target = Mathf.Max(0, kickEnergy - 0.001f) * polyPulseSensitivity * orbIntensity;
            // Taken from the actual target texture, so the shader gets the real output shape.
            float aspect = (float)renderTexture.width / renderTexture.height;

            if (target > heartbeatAlpha) {
                heartbeatAlpha = target;
            } else {
                heartbeatAlpha -= polyDecaySpeed * Time.deltaTime;
            }
            heartbeatAlpha = Mathf.Clamp01(heartbeatAlpha);

            // Slow moving average of the kick energy
            avgKickEnergy = Mathf.Lerp(avgKickEnergy, kickEnergy, 0.005f);
            
            // With a silent average the clock runs at 0.28*2.5 = 0.7 per second. Because the
            // average moves only 0.005 of the gap per frame, it takes many seconds to follow the
            // music.
            float dynamicSpeed = (0.28f + avgKickEnergy * 4.0f) * 2.5f; 
            polyBaseTime += dynamicSpeed * Time.deltaTime;

            displayMat.SetFloat("_AspectRatio", aspect);
            displayMat.SetFloat("_BaseTime", polyBaseTime);
            displayMat.SetFloat("_Vibrant", heartbeatAlpha);
            displayMat.SetFloat("_GlowBoost", polyGlowBoost);

            Graphics.Blit(null, renderTexture, displayMat);
        }
    }
}
