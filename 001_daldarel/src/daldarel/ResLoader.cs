/*
 * Runs queued load and unload coroutines on a scene-persistent singleton, with at most 20 worker
 * coroutines. Each job is wrapped by CheckResUtil.Throwable so its exceptions go to
 * ExceptionHandler, and the wrapped enumerator keys the description and callback tables. A worker
 * prefers unload jobs, runs one job at a time by yielding it, calls a load job's finish callback
 * with the caller's own enumerator, and exits once both queues are empty.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;


namespace daldarel
{
	public class ResLoader : MonoBehaviour
	{
		public static ResLoader Instance = null;

		Queue<IEnumerator> loadTask = new Queue<IEnumerator> ();
		Queue<IEnumerator> unloadTask = new Queue<IEnumerator> ();

		Dictionary<IEnumerator,string> jobDesc = new Dictionary<IEnumerator, string> ();

		Dictionary<IEnumerator,System.Action<IEnumerator>> jobFinishCb = new Dictionary<IEnumerator, System.Action<IEnumerator>> ();
		Dictionary<IEnumerator,IEnumerator> job2RealJob = new Dictionary<IEnumerator, IEnumerator> ();

		int maxWorkerCnt = 20;

		/// <summary>
		/// Counts of jobs being run right now; HasLoadTask and HasUnLoadTask add these to the queue
		/// lengths.
		/// </summary>
		int inLoad = 0;
		int inUnLoad = 0;

		int workerCnt = 0;

		#region Mono

		void Awake(){
			Instance = this;
			DontDestroyOnLoad (gameObject);
		}
		void OnDestroy(){
			StopAllCoroutines ();
		}

		void ExceptionHandler(System.Exception e){
			Debug.LogException (e);
		}

		public void StartAsyncLoad (IEnumerator r,string desc = null,System.Action<IEnumerator> finishCb = null) {
			// The caller's enumerator is kept so the finish callback receives it rather than the
			// wrapper.
			IEnumerator old = r;
			r = CheckResUtil.Throwable (r,ExceptionHandler);

			loadTask.Enqueue (r);
			if (desc != null) {
				jobDesc [r] = desc;
			}

			if (finishCb != null) {
				jobFinishCb [r] = finishCb;
				job2RealJob [r] = old;
			}

			// When 20 workers are already running, the job waits in the queue for one of them to
			// take it.
			if (workerCnt < maxWorkerCnt) {
				workerCnt++;
				StartCoroutine (Worker ());
			}
		}

		public void StartUnloadRes(IEnumerator r,string desc = null){
			r = CheckResUtil.Throwable (r,ExceptionHandler);
			unloadTask.Enqueue (r);
			if (desc != null) {
				jobDesc [r] = desc;
			}

			if (workerCnt < maxWorkerCnt) {
				workerCnt++;
				StartCoroutine (Worker ());
			}
		}

		/// <summary>
		/// Running workers are stopped too, so none is left to decrement workerCnt.
		/// </summary>
		public void CloseAllJob(){
			StopAllCoroutines ();
			loadTask.Clear ();
			unloadTask.Clear ();
			jobDesc.Clear ();
			inLoad = 0;
			inUnLoad = 0;
			workerCnt = 0;
		}

		public bool HasLoadTask(){
			return inLoad > 0 || loadTask.Count > 0;
		}

		public bool HasUnLoadTask(){
			return inUnLoad > 0 || unloadTask.Count > 0;
		}

		public void DiagnoseJobQueue(){
			if (HasLoadTask ()) {
				
				Debug.Log (string.Format ("ResLoader: Has--[LOAD]--Task : inLoad {0} loadTask.Count {1}", inLoad, loadTask.Count));
				foreach (IEnumerator l in loadTask) {
					string desc = "";
					if (jobDesc.TryGetValue (l, out desc)) {
						Debug.Log ("loadTask loading :" + jobDesc [l]);
					}
				}
			}

			if (HasUnLoadTask ()) {
				
				Debug.Log (string.Format ("ResLoader: Has--[UN-load]--Task : inUnLoad {0} unloadTask.Count {1}", inUnLoad, unloadTask.Count));

				foreach (IEnumerator l in unloadTask) {
					string desc = "";
					if (jobDesc.TryGetValue (l, out desc)) {
						Debug.Log ("unloadTask loading :" + jobDesc [l]);
					}
				}

			}
		}

		IEnumerator Worker ()
		{
			while (true) {

				if (unloadTask.Count > 0) {
					// Loads never wait on running unloads; only an unload waits here, one frame at
					// a time, until inLoad is zero.
					if (inLoad > 0) {     //单线程加载时，必须配合等待
						yield return null;
						continue;
					} else {
						IEnumerator j = unloadTask.Dequeue ();
						inUnLoad++;
						// Descriptions are dropped on dequeue, so DiagnoseJobQueue lists only jobs
						// still waiting.
						jobDesc.Remove (j);
						yield return j;

						inUnLoad--;
					}
				}

				if (loadTask.Count > 0) {
					IEnumerator job = loadTask.Dequeue ();

					inLoad++;
					jobDesc.Remove (job);
					yield return job;
					inLoad--;

					// An exception from the callback is logged, and both table entries are removed
					// either way.
					if (jobFinishCb.ContainsKey (job)) {

						System.Action<IEnumerator> finishCb = jobFinishCb [job];
						try{
							IEnumerator realJob = job2RealJob[job];
							finishCb (realJob);
						}
						catch(System.Exception e){
							Debug.LogException (e);
						}
						jobFinishCb.Remove (job);
						job2RealJob.Remove (job);
					}
				}
				// Checked after each pass; an unload held back by a running load loops back
				// through continue and never reaches this.
				if (loadTask.Count + unloadTask.Count == 0) {
					break;
				}
			}
			workerCnt--;
		}

		public delegate void invokeFunc();

		public invokeFunc checkFunc = null;

		void Update(){
			if (checkFunc != null) {
				checkFunc ();
			}
		}
		#endregion
	}
}
