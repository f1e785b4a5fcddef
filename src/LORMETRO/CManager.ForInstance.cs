/*
 * Reacts to a scene reporting a new environment; only a change on the MAIN stream to a name that
 * differs after normalisation counts. It records the env and asks Envs for the matching scene. It
 * then ends, switches or starts the ENV stream so that it shows that scene, or nothing when the
 * env has none.
 */
using UnityEngine;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CScene
		{
			public partial class CManager
			{
				public class CForInstance
				{
					private CManager manager;
					public CForInstance(CManager manager)
					{
						this.manager = manager;
					}

					public void NewEnv(string stream, string env)
					{
						if (!(stream == CStream.MainName && env.AcroToUpper() != currentEnv.AcroToUpper()))
						{
							return;
						}
						Debug.Log("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ENV CHANGED TO " + env + "!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
						if (env != "UI")
						{
							UnityGame.EnvironmentChange();
						}

						currentEnv = env;
						string scene = Systems.Lever.Envs.ForSceneManager.SceneForEnv(env);
						if (scene == string.Empty)
						{
							CStream envStream = CManager.GetActiveStream(CStream.EnvName);
							if (envStream != null)
							{
								CManager.End(CStream.EnvName);
							}
						}
						else
						{
							CStream envStream = CManager.GetActiveStream(CStream.EnvName);
							if (envStream != null)
							{
								// force lets this switch override a change already pending on ENV.
								CManager.InternalChange(CStream.EnvName, scene, 0, true);
							}
							else
							{
								bool isProtected = false;
								bool isInVP = true;
								bool save = false;
								CManager.Start(CStream.EnvName, scene, isInVP, isProtected, save, 1);
							}
						}
					}
				}
			}
		}
	}
}
