using System;

namespace ReplayClasses
{
	/// <summary>
	/// CSilenceSuppression class
	/// </summary>
	internal class CSilenceSuppression
	{
		
		
		/// <summary>
		/// Audio sample with an amplitude below this threshold (a +ve or -ve value) is
		/// regarded as silence
		/// </summary>
		private int m_iThreshold;

		/// <summary>
		/// Max number of consecutive silence samples before silence suppression is 
		/// to be applied
		/// </summary>
		private int m_iMaxSilenceCount;

		/// <summary>
		/// Current count of consecutive silence samples
		/// </summary>
		private int m_iSilenceCount;

		/// <summary>
		/// Constructor
		/// </summary>
		public CSilenceSuppression()
		{
			// Samples from -1000 to 1000 inclusive, on both channels, count as silence.
			m_iThreshold = 1000;
			m_iMaxSilenceCount = 8000;
			m_iSilenceCount = 0;
		}

		/// <summary>
		/// Called by MP when an ongoing silence suppression is to be cancelled e.g. a Cancel
		/// call arrives for a call that is still ongoing
		/// </summary>
		public void CancelSuppression()
		{
			// The next buffer then counts silence from zero, so suppression stops until the limit
			// is exceeded again.
			m_iSilenceCount = 0;
		}

		/// <summary>
		/// This is a public method which client code can use to set the values of 
		/// m_iThreshold and m_iMaxSilenceCount.
		/// </summary>
		/// <param name="iThreshold">Audio sample with an amplitude below this threshold 
		/// is regarded as silence</param>
		/// <param name="iMaxSilenceCount">Max number of consecutive silence samples before 
		/// silence suppression is to be applied</param>
		public void SetParameters(int iThreshold, int iMaxSilenceCount)
		{
			m_iThreshold = iThreshold;
			// The running silence count is kept, so a new limit applies from the next call.
			m_iMaxSilenceCount = iMaxSilenceCount;
		}

		/// <summary>
		/// Analyses the audio data contained in byAudioData to determine
		/// if the data should be supressesd
		/// </summary>
		/// <param name="byAudioData">Array of bytes representing audio data. Since this is 
		/// 16-bit stereo audio, the length of the array will always be a multiple of 4 (2 bytes x 
		/// 2 channels)</param>
		/// <param name="iSize">Number of valid bytes in the array</param>
		/// <returns>True if audio data should be supressed and false otherwise</returns>
		public bool SuppressAudio(byte[] byAudioData, int iSize)
		{


			//This indicates whether the audio data should be suppressed. This method will
			//determine that for each 32-bit (4-byte) sample 
			bool bSuppress = false;

			//Loop thru 4 samples at a time: 2 x 16bit L channel and 2 x 16bit R channel
			for (int i=0; i < iSize; i+=4)
			{
				//Get both 16 bit audio samples
				int iLeftSample = BitConverter.ToInt16(byAudioData, i);
				// This reads at i+2, so iSize must be a multiple of 4 and within the array, or
				// BitConverter throws.
				int iRightSample = BitConverter.ToInt16(byAudioData, i+2);

				//Determine if the current 32-bit (4-byte) sample is silence i.e. is both the
				//left and right channels below a certain threshold (iThreshold above may vary)
				if((iLeftSample <= m_iThreshold && iLeftSample >= 0 - m_iThreshold )
					&& (iRightSample <= m_iThreshold && iRightSample >= 0 - m_iThreshold)) 
				{
					//increment the silence count
					m_iSilenceCount += 1;	
				}
				else
				{
					//Otherwise reset the silence count
					m_iSilenceCount = 0;
				}
			}

			//Now that the silence count has been tracked thru the audio data we can
			//determine whether its time to suppress audio data yet
			if(m_iSilenceCount > m_iMaxSilenceCount)
			{
				// The count carries across calls and only its value at buffer end matters. With
				// the defaults, 8001 silent 4-byte frames (32004 bytes) in a row trigger
				// suppression.
				bSuppress = true;
			}

			return bSuppress;
		}
	}
}
