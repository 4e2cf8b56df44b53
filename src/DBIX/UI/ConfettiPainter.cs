using System.Collections.Generic;
using UnityEngine;

//----------------------------------
//  This class controls the confetti particle system that is displayed
//  in the DBix AR Viewer above the tapeleaves when they fold out
//----------------------------------
namespace LEGO.DBIX.UI
{
	public class ConfettiPainter : MonoBehaviour 
	{
		[SerializeField] private ParticleSystem particleSystem;
		[SerializeField] private Gradient gradient;
		[SerializeField] private Color lightGray;
		[SerializeField] private Color darkGray;
		
		//----------------------------------
        //  Called when the colour gradents need to be updated and applied
        //	Takes a primary and a secondary colour
        //----------------------------------
		public void SetFranchiseColours(Color primary, Color secondary)
		{
			//Create the new gradient, which is built up as a list of colour keys
			var main = this.particleSystem.main;
			// Each colour gets two keys at the same time, giving hard bands instead of blends:
			// 0-0.2 light gray, 0.2-0.5 primary, 0.5-0.7 dark gray, 0.7-1 secondary.
			List<GradientColorKey> colourKeys = new List<GradientColorKey>();
			colourKeys.Add(new GradientColorKey(lightGray, 0.0f));
			colourKeys.Add(new GradientColorKey(lightGray, 0.2f));
			colourKeys.Add(new GradientColorKey(primary, 0.2f));
			colourKeys.Add(new GradientColorKey(primary, 0.5f));
			colourKeys.Add(new GradientColorKey(darkGray, 0.5f));
			colourKeys.Add(new GradientColorKey(darkGray, 0.7f));
			colourKeys.Add(new GradientColorKey(secondary, 0.7f));
			colourKeys.Add(new GradientColorKey(secondary, 1.0f));
			// Only colour keys are replaced; the gradient's existing alpha keys are kept, so
			// transparency still comes from the inspector.
			this.gradient.SetKeys(colourKeys.ToArray(), this.gradient.alphaKeys);
			
			//Apply the color gradient to the particle system
			ParticleSystem.MinMaxGradient minMaxGradient = new ParticleSystem.MinMaxGradient(this.gradient);
			// RandomColor picks one colour per particle from the gradient, so each band's width is
			// its share of confetti, e.g. primary gets 30%.
			minMaxGradient.mode = ParticleSystemGradientMode.RandomColor;
			main.startColor = minMaxGradient;
		}
	}
}
