using System;
using System.Security.Cryptography;

namespace ReplayClasses
{
	/// <summary>
	/// Summary description for CEncryption.
	/// </summary>
	/// 
	internal class CEncryption
	{
		/// <summary>
		/// Password lengh without extended login
		/// RB_SIZE_ENC_PASSWORD = 10 + 1 for length + 1 for terminate
		/// </summary>
		public const int RB_SIZE_ENC_PASSWORD = 12;

		/// <summary>
		/// Extended encrypted password length
		/// 126 + 2 for length + 1 for terminate
		/// </summary>
		public const int RB_SIZE_EXTENDED_ENC_PASSWORD = 129;

		/// <summary>
		/// Cypher table: 66 distinct characters
		/// </summary>
		private char[] m_cCypherTable = "<CYPHER_TABLE_66_CHARACTERS>".ToCharArray();

		/// <summary>
		/// Source of the random characters.
		/// </summary>
		private static readonly RandomNumberGenerator m_oRandom = RandomNumberGenerator.Create();

		/// <summary>
		/// Gets a random index from 0 up to but excluding iMaxExclusive.
		/// </summary>
		/// <param name="iMaxExclusive">Upper bound, excluded.</param>
		/// <returns>Random index.</returns>
		private static int GetRandomIndex(int iMaxExclusive)
		{
			byte[] byRandom = new byte[4];
			m_oRandom.GetBytes(byRandom);
			return (int) (BitConverter.ToUInt32(byRandom, 0) % (uint) iMaxExclusive);
		}

		/// <summary>
		/// Encrypt password function.
		/// </summary>
		/// <param name="pszPlainText">Un-encrypted plain text to be encrypted.</param>
		/// <param name="pszCypherText">Encrypted text.</param>
		/// <param name="bExtendedLogin"></param>
		public void EncryptPassword(char[] pszPlainText, ref char[] pszCypherText, 
			bool bExtendedLogin)
		{
			uint unIndex = 0;
			uint unInputPasswordLength = 0;
			uint unMaxPasswordLength = 0;
			uint unPasswordLength = (uint) pszPlainText.Length;

			if (bExtendedLogin)
			{
				unMaxPasswordLength = 126;
			}
			else
			{
				unMaxPasswordLength = 10;
			}

			unInputPasswordLength = 0;
			while (unInputPasswordLength < unPasswordLength && 
				unInputPasswordLength < unMaxPasswordLength)
			{
				if (pszPlainText[unInputPasswordLength] >= '0' && 
					pszPlainText[unInputPasswordLength] <= '9')
				{
					//0 - 9 is in the range 0-9
					unIndex = (uint) (pszPlainText[unInputPasswordLength] - '0');
				}
				else if (pszPlainText[unInputPasswordLength] >= 'A' && 
					pszPlainText[unInputPasswordLength] <= 'Z')
				{
					//A - Z is in the range 10-35
					unIndex = (uint) (pszPlainText[unInputPasswordLength] - 'A' + 10);
				}
				else if (pszPlainText[unInputPasswordLength] >= 'a' && 
					pszPlainText[unInputPasswordLength] <= 'z')
				{
					//a - z is in the range 36-61
					unIndex = (uint) (pszPlainText[unInputPasswordLength] - 'a' + 36);
				}
				else if (pszPlainText[unInputPasswordLength] == '-')
				{
					//- in the range 62
					unIndex = 62;
				}
				else if (pszPlainText[unInputPasswordLength] == '_')
				{
					//_ in the range 63
					unIndex = 63;
				}
				else if (pszPlainText[unInputPasswordLength] == '@')
				{
					//@ in the range 64
					unIndex = 64;
				}
				else if (pszPlainText[unInputPasswordLength] == '.')
				{
					//. in the range 65
					unIndex = 65;
				}
				else
				{
					//bad key
					//use the try again code
					unIndex = (uint) GetRandomIndex(65);
				}

				//Add the character position
				unIndex += unInputPasswordLength;

				//Range between 0 and 65
				unIndex %= 66;

				//Lookup in the character table
				pszCypherText[unInputPasswordLength] = m_cCypherTable[unIndex];
				
				unInputPasswordLength++;
			}

			//Randomise the reset of the key - this makes it harder for
			//someone guessing the length of plain text by seeing how many
			//characters the encrypted text is.
			while (unInputPasswordLength < unMaxPasswordLength)
			{
				//Place a random character
				pszCypherText[unInputPasswordLength] = 
					m_cCypherTable[GetRandomIndex(65)];
				unInputPasswordLength++;
			}

			//Delimit the passwords
			if (bExtendedLogin)
			{
				//save the length of the plain text in relative to the last two
				//encrypted characters, this is so that the decrypt function will know
				//when to stop decrypting
				if (unPasswordLength < 66)
				{
					pszCypherText[unMaxPasswordLength] = m_cCypherTable[unPasswordLength];
					pszCypherText[unMaxPasswordLength + 1] = m_cCypherTable[0];
				}
				else
				{
					pszCypherText[unMaxPasswordLength] = m_cCypherTable[65];
					pszCypherText[unMaxPasswordLength + 1] = m_cCypherTable[unPasswordLength - 65];
				}
				pszCypherText[unMaxPasswordLength + 2] = '\0';
			}
			else
			{
				//save the length of the plain text in relative to the last encrypted 
				//character, this is so that the decrypt function will know when to stop
				//decrypting		
				pszCypherText[unMaxPasswordLength] = m_cCypherTable[unPasswordLength];
				pszCypherText[unMaxPasswordLength + 1] = '\0';
			}
		}

		/// <summary>
		/// Decrypt password function
		/// </summary>
		/// <param name="szEncryptedText">Encrypted password to be decypted.</param>
		/// <param name="szPlainText">Plain text.</param>
		/// <returns>if success</returns>
		public bool DecryptPassword(char[] szEncryptedText, ref char[] szPlainText)
		{
			bool bResult = true;
			int iIndex = 0;
			uint unCharacter = 0;
			uint unNextPasswordLength = 0;
			uint unLength = 0;

			if (szEncryptedText.Length == 128)
			{
				szPlainText = new char[RB_SIZE_EXTENDED_ENC_PASSWORD];
			}
			else if (szEncryptedText.Length == 11)
			{
				szPlainText = new char[RB_SIZE_ENC_PASSWORD];
			}


			if (szEncryptedText.Length == 128)
			{
				if (GetIndex(szEncryptedText[126], ref unNextPasswordLength))
				{
					unLength = unNextPasswordLength;
					unNextPasswordLength = 0;
					if (GetIndex(szEncryptedText[127], ref unNextPasswordLength))
					{
						unLength = unLength + unNextPasswordLength;
						if (unLength <= 126)
						{
							for (int i = 0; i < unLength && bResult; i++)
							{
								if (GetIndex(szEncryptedText[i], ref unCharacter))
								{
									iIndex = (int) unCharacter;
									iIndex -= i;

									//wrap it around
									while (iIndex < 0)
									{
										iIndex += 66;
									}

									unCharacter = (uint) iIndex;
									if (unCharacter >= 0 && unCharacter <= 9)
									{
										unCharacter += '0';
									}
									else if (unCharacter >= 10 && unCharacter < 36)
									{
										unCharacter = 'A' + (unCharacter - 10);
									}
									else if (unCharacter >= 36 && unCharacter < 62)
									{
										unCharacter = 'a' + (unCharacter - 36);
									}
									else if (unCharacter == 62)
									{
										unCharacter = '-';
									}
									else if (unCharacter == 63)
									{
										unCharacter = '_';
									}
									else if (unCharacter == 64)
									{
										unCharacter = '@';
									}
									else if (unCharacter == 65)
									{
										unCharacter = '.';
									}
									szPlainText[i] = Convert.ToChar(unCharacter);
								}
								else
								{
									bResult = false;
								}
							}
						}
						else
						{
							bResult = false;
						}
					}
					else
					{
						bResult = false;
					}
				}
				else
				{
					bResult = false;
				}
			}
			else if (szEncryptedText.Length == 11)
			{
				//check for length
				if (GetIndex(szEncryptedText[10], ref unLength))
				{
					if (unLength <= 10)
					{
						for (int i = 0; i < unLength && bResult; i++)
						{
							if (GetIndex(szEncryptedText[i], ref unCharacter))
							{
								iIndex = (int) unCharacter;
								iIndex -= i;

								//wrap it around
								while (iIndex < 0)
								{
									iIndex += 66;
								}

								unCharacter = (uint) iIndex;
								if (unCharacter >= 0 && unCharacter <= 9)
								{
									unCharacter += '0';
								}
								else if (unCharacter >= 10 && unCharacter < 36)
								{
									unCharacter = 'A' + (unCharacter - 10);
								}
								else if (unCharacter >= 36 && unCharacter < 62)
								{
									unCharacter = 'a' + (unCharacter - 36);
								}
								else if (unCharacter == 62)
								{
									unCharacter = '-';
								}
								else if (unCharacter == 63)
								{
									unCharacter = '_';
								}
								else if (unCharacter == 64)
								{
									unCharacter = '@';
								}
								else if (unCharacter == 65)
								{
									unCharacter = '.';
								}
								szPlainText[i] = Convert.ToChar(unCharacter);
							}
							else
							{
								bResult = false;
							}
						}
					}
					else
					{
						bResult = false;
					}
				}
				else
				{
					bResult = false;
				}
			}
			else
			{
				bResult = false;
			}

			return bResult;
		}

		/// <summary>
		/// Gets the index into the cipher table.
		/// </summary>
		/// <param name="chPassword">Character in the table.  </param>
		/// <param name="unIndexInArray">Position in the array.</param>
		/// <returns>True if found</returns>
		private bool GetIndex(char chPassword, ref uint unIndexInArray)
		{
			unIndexInArray = 0;
			bool bResult = false;
			for (int i = 0; i < m_cCypherTable.Length && !bResult; i++)
			{
				if (m_cCypherTable[i] == chPassword)
				{
					unIndexInArray = (uint) i;
					bResult = true;
				}
			}

			return bResult;
		}
	}
}
