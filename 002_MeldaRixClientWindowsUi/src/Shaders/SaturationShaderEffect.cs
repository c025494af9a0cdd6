/*
 * A WPF effect that runs a compiled pixel shader over its input brush with one adjustable
 * saturation value. The constructor loads the shader from a pack URI and pushes the current Input
 * and Saturation values to it. After that, changes to Saturation reach shader constant register 0
 * through the property's change callback, and Input is bound to sampler register 0.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System;

namespace MeldaRix.Client.Windows.Ui.Shaders
{
    public class SaturationShaderEffect : ShaderEffect
    {
        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(SaturationShaderEffect), 0);
        /// <summary>
        /// Registered under the name "Saturation", matching the CLR wrapper below; the default is
        /// 0.0.
        /// </summary>
        public static readonly DependencyProperty SaturationFactorProperty = DependencyProperty.Register("Saturation", typeof(double), typeof(SaturationShaderEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

        public SaturationShaderEffect()
        {
            var pixelShader = new PixelShader();
            // The compiled shader has to be a resource at this path in the MeldaRix assembly for
            // loading to succeed.
            pixelShader.UriSource = new Uri("pack://application:,,,/MeldaRix;component/Shaders/SaturationShaderEffect.ps");
            this.PixelShader = pixelShader;

            // Without these calls the shader would not receive the starting values until a
            // property changed.
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(SaturationFactorProperty);
        }

        public Brush Input
        {
            get => (Brush)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }
        public double Saturation
        {
            get => (double)GetValue(SaturationFactorProperty);
            set => SetValue(SaturationFactorProperty, value);
        }
    }
}
