using System;

namespace ReplayClasses
{
	/// <summary>
	/// CVolumeEffects class
	/// </summary>
	public class CVolumeEffects
	{
		const short MAXSHORT = 32767;

		/// <summary>
		/// Given a byte array of audio buffer data, the method applies a gain factor of dGainLeft
		/// to the left channel of audio data ( exists in every alternating 2-byte block) and
		/// a gain factor of dGainRight to the right channel of audio data.
		/// </summary>
		/// <param name="byAudioBuffer">Array of audio data</param>
		/// <param name="dGainLeft">Gain to be applied to the Left channel of audio data</param>
		/// <param name="dGainRight">Gain to be applied to the Right channel of audio data</param>
		/// <param name="bMono">True if the audio should be made mono</param>
		/// <param name="bIsSpokenTime">True if the audio buffer is time silence data</param>
		public void ApplyEffect(byte[] byAudioBuffer, double dGainLeft, double dGainRight, 
			bool bMono, bool bIsSpokenTime)
		{
			if(bIsSpokenTime)
			{
				//signed PCM, one-channel
				int iStartPos = 0;
				for(int i=0; i < byAudioBuffer.Length; i+=2)
				{
					int iPcmSample = (int) (BitConverter.ToInt16(byAudioBuffer, iStartPos)*dGainLeft);

					if (iPcmSample < -MAXSHORT)
					{
						iPcmSample = -MAXSHORT;
					}
					if (iPcmSample > MAXSHORT)
					{
						iPcmSample = MAXSHORT;
					}


					//get the byte representation
					byte[] byPcmSamplePos = BitConverter.GetBytes((short) iPcmSample);					

					//Assign them to the correct positon within the audio buffer
					Array.Copy(byPcmSamplePos, 0, byAudioBuffer, iStartPos, byPcmSamplePos.Length);

					//Increment the start positions to point to the next 
					//left channel data
					iStartPos += 2;
				}
			}
			else
			{
				//signed PCM, two-channels, then mono if required.

				//Left and right channel data alternate every 2 bytes within the
				//audio buffer: left_data, right_data, left_data, right_data
				int iLeftPos = 0;
				int iRightPos = 2;
				for (int i=0; i < byAudioBuffer.Length; i+=4)
				{
					//Apply the gain to the audio data
					int iLeftPcmSample = (int) (BitConverter.ToInt16(byAudioBuffer, iLeftPos) * dGainLeft);

					if (iLeftPcmSample < -MAXSHORT)
					{
						iLeftPcmSample = -MAXSHORT;
					}
					else if (iLeftPcmSample > MAXSHORT)
					{
						iLeftPcmSample = MAXSHORT;
					}

					int iRightPcmSample = (int) (BitConverter.ToInt16(byAudioBuffer, iRightPos) * dGainRight);

					if (iRightPcmSample < -MAXSHORT)
					{
						iRightPcmSample = -MAXSHORT;
					}
					else if (iRightPcmSample > MAXSHORT)
					{
						iRightPcmSample = MAXSHORT;
					}

					if(bMono)
					{
						short iPcmSample = (short)((iLeftPcmSample + iRightPcmSample)/2);

						//get the byte representation
						byte[] byPcmSamplePos = BitConverter.GetBytes(iPcmSample);
						
						//Assign them to the correct positon within the audio buffer
						Array.Copy(byPcmSamplePos, 0, byAudioBuffer, iLeftPos, byPcmSamplePos.Length);
						Array.Copy(byPcmSamplePos, 0, byAudioBuffer, iRightPos, byPcmSamplePos.Length);

					}
					else
					{
						//get the byte representations of the datas
						byte[] byLeftPcmSamplePos = BitConverter.GetBytes((short) iLeftPcmSample);
						byte[] byRightPcmSamplePos = BitConverter.GetBytes((short) iRightPcmSample);

						//Assign them to the correct positon within the audio buffer
						Array.Copy(byLeftPcmSamplePos, 0, byAudioBuffer, iLeftPos, byLeftPcmSamplePos.Length);
						Array.Copy(byRightPcmSamplePos, 0, byAudioBuffer, iRightPos, byRightPcmSamplePos.Length);
					}
					
					//Increment the positions to point to the next left and right
					//channel data in the buffer
					iLeftPos += 4;
					iRightPos += 4;
				}
			}
		}
	}
}
