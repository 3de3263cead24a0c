/*
 * Runs a two-way message channel with another process over two named memory-mapped regions, each
 * guarded by a named mutex and holding one JSON message at a time. Initialize opens the shared
 * objects, and StartRunning launches an input thread that polls the input region and an output
 * thread that drains the outgoing queue into the output region. Replies to sent requests are
 * matched by guid in _awaitingCallbacks, while incoming requests wait in a queue until the
 * caller's Tick runs the processing callback on the caller's thread. Tick must be called
 * repeatedly; when configured it also relaunches an exited target process and resends pending
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace ProcessCommunication
{
    public class ProcessCommunicationManager
    {
        /// <summary>
        /// Returned by the processing callback: returnCallbackNow sends the request back as a reply
        /// at once, KeepAutoProcessing hands it to the callback again on the next Tick, and
        /// DontAutoProcess drops it from the queue, so the caller must later pass it to
        /// AddCallbackToTheSendingQueue.
        /// </summary>
        public enum MessageProcessResult
        {
            returnCallbackNow,
            returnCallbackLaterAndDontAutoProcess,
            returnCallbackLaterAndKeepAutoProcessing,
        }
        [Serializable]
        public class Settings
		{
			public string inputMappedFileName;
			public string outputMappedFileName;
			public bool reopenTargetProcessIfClosed;
			public string targetProcessName;
			public string targetProcessPath;
			
			public bool dontCreateWindowsUtilityProcess;
			public bool showWindowUtilityWindow;
			public bool resendOutputOnTargetOpen;
			/// <summary>
			/// Milliseconds each polling loop sleeps between checks.
			/// </summary>
			public int sleepTimePerFrame = 10;
			/// <summary>
			/// Milliseconds between checks for an exited target process; the default is 5000.
			/// </summary>
			public long delayBetweenRestartAttempt = 5*1000;
		}
		MemoryMappedFile _inputMappedFile;
		MemoryMappedFile _outputMappedFile;

		// Per instance, so a manager with other mapped files keeps the lock of its own regions.
		Mutex _inputMutex;
		Mutex _outputMutex;

		/// <summary>
		/// Sent requests that expect an answer, keyed by guid; the input thread clears shouldWait
		/// and stores the reply data, and Tick then runs and removes them.
		/// </summary>
		Dictionary<Guid, MessageToClient> _awaitingCallbacks = new Dictionary<Guid, MessageToClient>();
		/// <summary>
		/// Outgoing requests and replies, drained in order by the output thread.
		/// </summary>
		Queue<MessageToClient> _outputMessageQueue = new Queue<MessageToClient>();
        /// <summary>
        /// Incoming requests waiting for Tick to run the processing callback on them.
        /// </summary>
        Queue<MessageToClient> _outputCallbackmessagesQueue = new Queue<MessageToClient>();
        /// <summary>
        /// Holds requests kept for another pass, so Tick's drain loop doesn't see them twice in one
        /// call.
        /// </summary>
        Queue<MessageToClient> _tempMessageQueue = new Queue<MessageToClient>();
        Queue<Guid> _guidsToRemove = new Queue<Guid>();

		Settings _settings = null;
		Process _targetProcess;
        public ILogger logger { get; set; }
		string _receivedString;
		bool _didRecievenewMessage;

        /// <summary>
        /// Stop flag polled by both I/O threads and by SendMessageToTarget; clearing it ends their
        /// loops.
        /// </summary>
        bool _appRunning;

        Func<ProcessCommunicationManager, MessageToClient, MessageProcessResult> _processMessageCallback;
		Thread _inputThread;
		Thread _outputThread;
		string _name;
		/// <summary>
		/// Started at construction, so the first relaunch check can happen only after
		/// delayBetweenRestartAttempt has passed.
		/// </summary>
		Stopwatch timeSinceLastRestartAttemptStopWatch = Stopwatch.StartNew();
		bool _isTargetProcessOpen;
		bool _debugMode;
		bool _isConnectedToTarget;


        public void Initialize(string name,
            Settings settings,
            Func<ProcessCommunicationManager, MessageToClient, MessageProcessResult> processMessageCallback,
            ILogger logger,
			bool debugMode,
            Queue<MessageToClient> messagesToSend = null)
        {
			_name = name;
			_settings = settings;
			this.logger = logger;
			_processMessageCallback = processMessageCallback;
			_debugMode = debugMode;

            // Mutex names come from the region names, so both processes using a region name share
            // one named mutex; an existing mutex is opened, otherwise an unowned one is created.
            var inputMutexId = settings.inputMappedFileName + "_mutex";
            if (!Mutex.TryOpenExisting(inputMutexId, out _inputMutex))
			{
				_inputMutex = new Mutex(false, inputMutexId);
			}

			var outputMutexId = settings.outputMappedFileName + "_mutex";
            if (!Mutex.TryOpenExisting(outputMutexId, out _outputMutex))
			{
				_outputMutex = new Mutex(false, outputMutexId);
			}

            // An already running process with the configured name is adopted only when no handle
            // is held yet; after a restart the old handle stays and OpenTargetProcess replaces it.
            if (_settings.reopenTargetProcessIfClosed && _targetProcess == null)
                _targetProcess = GetTargetProcess();
			// Each region holds 65535 bytes; CreateOrOpen attaches to the region if the other
			// process created it first.
			_inputMappedFile = MemoryMappedFile.CreateOrOpen(settings.inputMappedFileName, 65535);

			_outputMappedFile = MemoryMappedFile.CreateOrOpen(settings.outputMappedFileName, 65535);

			// Messages carried over from StopAndGetRestartData are queued again in the order
			// given, unanswered requests first.
			if(messagesToSend != null)
			{
				//load the messages to be sent
				while (messagesToSend.Count > 0)
				{
					var message = messagesToSend.Dequeue();
					AddMessageToOutputQueue(message);
				}
			}
        }
		/// <summary>
		/// The finalizer disposes the mapped files and clears the queues, as an explicit
		/// Deinitialize would.
		/// </summary>
		~ProcessCommunicationManager()
		{
			Deinitialize();
		}

		public void StartRunning()
		{
			Thread StartIOThread(string threadName, ThreadStart threadFunction)
			{
				var thread = new Thread(threadFunction) { Name = threadName };
				thread.Start();
				return thread;
			}

			// The threads of an earlier run end first, or they would wake to _appRunning true and
			// run beside the new ones.
			_inputThread?.Join();
			_outputThread?.Join();
			// The flag must be set before the threads start, or their loops would exit at once.
			_appRunning = true;
			_inputThread = StartIOThread(_name+"_input", ProcessInput);
			_outputThread = StartIOThread(_name+"_output", ProcessOutput);
		}

		public void StopRunning()
		{
			// The loops end at their next check; the threads are not joined here but in the next
			// StartRunning.
			_appRunning = false;
			// ReleaseMutex throws when the calling thread doesn't own the mutex, so failures here
			// are ignored.
			try
			{
				if(_inputMutex != null)
					_inputMutex.ReleaseMutex();
			}
			catch ( System.Exception e)
			{
			}
			
			try
			{
				if(_outputMutex != null)
					_outputMutex.ReleaseMutex();
			}
			catch (System.Exception e)
			{
			}
			

		}

        public void Deinitialize()
        {
            _appRunning = false;
            _inputMappedFile?.Dispose();
            _outputMappedFile?.Dispose();

            _inputMappedFile = null;
            _outputMappedFile = null;
            // Clearing _awaitingCallbacks lets resent requests be registered again by the output
            // thread without a duplicate-key failure on Add.
            _awaitingCallbacks.Clear();
            _outputMessageQueue.Clear();
            _outputCallbackmessagesQueue.Clear();
            _didRecievenewMessage = false;
            StopRunning();
		}

		public void RestartAndResendMessages()
		{
			// Snapshots unanswered and unsent messages, tears everything down and rebuilds with
			// the same settings, so those messages go out again on fresh threads; incoming
			// requests not yet handled by Tick are cleared and not kept.
			var messagesToSend = StopAndGetRestartData();
			Initialize(_name, _settings, _processMessageCallback, logger, _debugMode, messagesToSend);
			StartRunning();
		}

		public void Tick()
        {
			// When a relaunch happened during this call, the rest of the tick is skipped.
			if (ReopenTargetProcessAndWait()) return;

            _guidsToRemove.Clear();
            lock (_awaitingCallbacks)
            {
                // Requests whose answer has arrived run their delegate here on the caller's
                // thread; removal waits until the loop ends so the positions ElementAt walks stay
                // valid.
                for (var i = _awaitingCallbacks.Count - 1; i >= 0; i--)
                {
                    var callbackMessage = _awaitingCallbacks.ElementAt(i);
                    if (!callbackMessage.Value.shouldWait)
                    {
                        callbackMessage.Value.onAnswerCallback();
                        _guidsToRemove.Enqueue(callbackMessage.Value.guid);
                    }
                }

                while (_guidsToRemove.Count > 0)
                {
                    _awaitingCallbacks.Remove(_guidsToRemove.Dequeue());
                }
            }


            lock (_outputCallbackmessagesQueue)
            {
                while (_outputCallbackmessagesQueue.Count > 0)
                {
                    var callbackMessage = _outputCallbackmessagesQueue.Dequeue();
                    // The callback gets the request object itself, and that same object is what
                    // goes back as the reply, so any data it sets is returned.
                    var result = _processMessageCallback(this, callbackMessage);
                    switch (result)
                    {
                        case MessageProcessResult.returnCallbackNow:
                            // Requests sent without an answer delegate carry an empty guid, so no
                            // reply is sent for them.
                            if (callbackMessage.guid != Guid.Empty)
                            {
                                AddCallbackToTheSendingQueue(callbackMessage);
                            }

                            break;
                        case MessageProcessResult.returnCallbackLaterAndKeepAutoProcessing:
                            _tempMessageQueue.Enqueue(callbackMessage);
                            break;
                    }
                    
                }

                // Kept requests return to the queue only after the drain loop, otherwise that loop
                // would keep handing them to the callback without end.
                while (_tempMessageQueue.Count > 0)
                {
                    lock (_outputCallbackmessagesQueue)
                    {
                        _outputCallbackmessagesQueue.Enqueue(_tempMessageQueue.Dequeue());
                    }
                    
                }
            }
        }

        /// <summary>
        /// Marks the message as a reply so the receiving input thread matches it by guid instead of
        /// treating it as a new request; deferred replies use this too.
        /// </summary>
        public void AddCallbackToTheSendingQueue(MessageToClient outMessage)
        {
            outMessage.isCallback = true;
            lock (_outputMessageQueue)
            {
                _outputMessageQueue.Enqueue(outMessage);
            }
        }

        public void ProcessInput()
        {
            try
			{
				while (_appRunning)
				{
					logger.Log(_name+ ": Waiting for input");
					while (_appRunning)//wait for new message
					{
                        try
						{
							// The input mutex is held across check, read and clear, so the other
							// process can't write into the region mid-read.
							_inputMutex.WaitOne();

							using (var viewStream = _inputMappedFile.CreateViewStream())
							{
								viewStream.Position = 0;

								StreamString ss = new StreamString(viewStream);

								_didRecievenewMessage = ss.DoesStreamContainData();

								if (_didRecievenewMessage)
								{
									_receivedString = ss.ReadString();
									// Zeroing the header right after reading tells the writer the
									// slot is free for its next message.
									ss.ClearStream();
									// Leaving through break still runs the finally, so the mutex
									// is released.
									break;
								}
							}
						}
						catch (Exception ex)
						{
							throw ex;
						}
						finally
						{
							_inputMutex.ReleaseMutex();
						}
						Thread.Sleep(_settings.sleepTimePerFrame);
					}


					// Checked because the inner loop also ends when _appRunning turns false
					// without a message.
					if (_didRecievenewMessage)
					{
						var messageFromClient = JsonConvert.DeserializeObject<MessageToClient>(_receivedString);
                        
                        // A reply finds its request by guid; a reply with no matching entry, such
                        // as one whose request was cleared by a restart, is only logged.
                        if (messageFromClient.isCallback)
                        {
                            lock (_awaitingCallbacks)
                            {
                                if (_awaitingCallbacks.ContainsKey(messageFromClient.guid))
                                {
                                    _awaitingCallbacks[messageFromClient.guid].shouldWait = false;
                                    _awaitingCallbacks[messageFromClient.guid].data = messageFromClient.data;
                                }
                                else
                                {
                                    logger.Log($"received callback we're not waiting for");
                                }
                            }
                        }
                        else
                        {
                            // A new request is marked as a reply now, so sending it back later
                            // needs no change besides its data.
                            messageFromClient.isCallback = true;
                            // Non-negative ids go to Tick for processing; id -1 is sent straight
                            // back unchanged without the callback; any other negative id is
                            // dropped.
                            if (messageFromClient.messageId >= 0)
                            {
                                lock (_outputCallbackmessagesQueue)
                                {
                                    _outputCallbackmessagesQueue.Enqueue(messageFromClient);
                                }

                                //add the message to the queue
                            }
                            else if (messageFromClient.messageId == -1)
                            {
                                AddCallbackToTheSendingQueue(messageFromClient);
                            }
                        }
					}
					Thread.Sleep(_settings.sleepTimePerFrame);
				}
			}
			catch (ThreadAbortException ex)
			{
			}
			catch (System.Exception e)
			{
				// Logs the line of the top frame; the thread then ends and runs again only after
				// another StartRunning.
				var st = new System.Diagnostics.StackTrace(e, true);
				var frame = st.GetFrame(0);
				var line = frame.GetFileLineNumber();
				logger.LogError($"{_name}_input: {e.Message} | Line {line} ");
			}
			finally
			{
				try
				{
					if (_inputMutex != null)
						_inputMutex.ReleaseMutex();
				}
				catch (System.Exception e)
				{
				}

				try
				{
					if (_outputMutex != null)
						_outputMutex.ReleaseMutex();
				}
				catch (System.Exception e)
				{
				}
			}
			// With the reference cleared, the next StartRunning skips Join for this thread.
			_inputThread = null;
		}

		void ProcessOutput()
		{
			try
			{
				while (_appRunning)
				{
					bool didFindNewMessage;
					lock(_outputMessageQueue)
					{
						didFindNewMessage = _outputMessageQueue.Count > 0;
					}
					
					if(didFindNewMessage)
					{
						MessageToClient outMessage;
						lock(_outputMessageQueue)
						{
							outMessage = _outputMessageQueue.Dequeue();
						}

                        // Requests expecting an answer are registered with shouldWait set before
                        // being written, so a reply can't arrive before its entry exists.
                        if (outMessage.onAnswerCallback != null)
                        {
                            outMessage.shouldWait = true;
                            lock (_awaitingCallbacks)
                            {
                                _awaitingCallbacks.Add(outMessage.guid, outMessage);
                            }
                        }

                        // Sending blocks until the target frees the output slot, so messages go
                        // out one at a time in queue order.
                        MessageClientThreadFunction(outMessage);
					}
					Thread.Sleep(_settings.sleepTimePerFrame);
				}
			}
			catch (ThreadAbortException ex)
			{
			}
			catch (System.Exception e)
			{
				var st = new System.Diagnostics.StackTrace(e, true);
				var frame = st.GetFrame(0);
				var line = frame.GetFileLineNumber();
				logger.LogError($"{_name}_output: {e.Message} | Line {line}");
			}
			finally
			{
				try
				{
					if(_inputMutex != null)
						_inputMutex.ReleaseMutex();
				}
				catch ( System.Exception e)
				{
				}
				
				try
				{
					if(_outputMutex != null)
						_outputMutex.ReleaseMutex();
				}
				catch (System.Exception e)
				{
				}
			}
			_outputThread = null;
		}

        public void SendMessage<OutputDataType, CallbackDataType>(int commandID, OutputDataType messageData,Action<CallbackDataType> onAnswerCallback = null)
        {
			MessageToClient message = new MessageToClient();
			message.messageId = commandID;
			// The payload is JSON inside the data string, so the whole message is JSON nested in
			// JSON.
			message.data = JsonConvert.SerializeObject(messageData);
			if (onAnswerCallback != null)
			{
				message.guid = Guid.NewGuid();
				// The delegate reads message.data only when Tick runs it, by which time the input
				// thread has replaced that data with the reply's, so it decodes the answer as
				// CallbackDataType, not the request.
				message.onAnswerCallback = () => {
					onAnswerCallback(JsonConvert.DeserializeObject<CallbackDataType>(message.data));
				};
			}

			AddMessageToOutputQueue(message);
        }

		void AddMessageToOutputQueue(MessageToClient message)
		{
			lock(_outputMessageQueue)
			{
                _outputMessageQueue.Enqueue(message);
			}
		}

		void MessageClientThreadFunction(MessageToClient message, int retriesLeft=3)
		{
			try
			{
				logger.Log($"{_name}: sending message to target");
				SendMessageToTarget(_outputMappedFile, JsonConvert.SerializeObject(message));
			}
			catch (System.Exception e)
			{
				var st = new System.Diagnostics.StackTrace(e, true);
				var frame = st.GetFrame(0);
				var line = frame.GetFileLineNumber();
				logger.LogError($"{_name}: {e.Message} | Line {line}");

				// Each failed send is logged and retried after 16 ms, up to three more times, four
				// attempts in all; after that the message is dropped.
				if(retriesLeft > 0)
				{
					retriesLeft--;
					Thread.Sleep(16);
					try{
						// The output mutex is released in case the failed attempt still held it,
						// so the retry can acquire it.
						_outputMutex.ReleaseMutex();
					}
					catch{}

					MessageClientThreadFunction(message, retriesLeft);
				}
			}
			finally
			{
				try{
					_outputMutex.ReleaseMutex();
				}
				catch{}
			}
		}
		/// <summary>
		/// Returns true only when a relaunch happened during this call; with the default 5000 ms, a
		/// target found exited 2 s after the last attempt is handled 3 s later at the earliest.
		/// </summary>
		bool ReopenTargetProcessAndWait()
		{
            if (!_settings.reopenTargetProcessIfClosed) return false;

            if (timeSinceLastRestartAttemptStopWatch.IsRunning && 
				timeSinceLastRestartAttemptStopWatch.ElapsedMilliseconds < _settings.delayBetweenRestartAttempt)
            {
                return false;
            }

            var hasExited = false;
            try{
                // A missing handle counts as exited; if HasExited throws, the process is treated
                // as still running.
                hasExited = _targetProcess == null || _targetProcess.HasExited;
            }
            catch(Exception e){}

            if (hasExited )
            {
                // The channel is rebuilt and pending messages requeued before the new process is
                // launched.
                RestartAndResendMessages();
                OpenTargetProcess();
                return true;
            }
			return false;
		}

		void OpenTargetProcess()
		{
			// The stopwatch restarts even when no process is launched, so the throttle applies
			// either way.
			timeSinceLastRestartAttemptStopWatch.Restart();
            if (!_settings.dontCreateWindowsUtilityProcess)
            {
                _targetProcess?.Dispose();
                _targetProcess = new Process();
                _targetProcess.StartInfo.FileName = _settings.targetProcessPath;

                // Showing the window starts the program through the shell; otherwise it starts
                // directly with no window.
                _targetProcess.StartInfo.UseShellExecute = _settings.showWindowUtilityWindow;
                _targetProcess.StartInfo.CreateNoWindow = !_settings.showWindowUtilityWindow;
                _targetProcess.Start();
				_isTargetProcessOpen = true;
            }
		}

		/// <summary>
		/// Resets both headers so messages left from an earlier session are not read, taking each
		/// mutex in turn and never both at once.
		/// </summary>
		public void ClearInputOutputMappedFiles()
		{
			try
			{
				_inputMutex.WaitOne();

				using (var viewStream = _inputMappedFile.CreateViewStream())
				{
					StreamString ss = new StreamString(viewStream);
					ss.ClearStream();
					
				}
			}
			catch (System.Exception e)
			{
				logger.Log(e.Message + " stack trace:" +e.StackTrace);
			}
			finally
			{
				_inputMutex.ReleaseMutex();
			}

			try
			{
				_outputMutex.WaitOne();

				using (var viewStream = _outputMappedFile.CreateViewStream())
				{
					StreamString ss = new StreamString(viewStream);
					ss.ClearStream();
				}
			}
			catch (System.Exception e)
			{
				logger.Log(e.Message + " stack trace:" +e.StackTrace);
			}
			finally
			{
				_outputMutex.ReleaseMutex();
			}
		}

		void SendMessageToTarget(MemoryMappedFile  memoryMappedFile, string serializedMessage)
		{
			// Polls until the header is zero, meaning the reader took the last message, then
			// writes; if _appRunning turns false first, it returns without writing.
			while (_appRunning)
			{
				try
				{
					_outputMutex.WaitOne();
					using (var viewStream = memoryMappedFile.CreateViewStream())
					{
						StreamString ss = new StreamString(viewStream);
						var containsData = ss.DoesStreamContainData();

						if (!containsData)
						{
							ss.WriteString(serializedMessage);
							break;
						}

						
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}
				finally
				{
					_outputMutex.ReleaseMutex();
				}
				
				Thread.Sleep(_settings.sleepTimePerFrame);
			}
		}
        
		/// <summary>
		/// Collects sent but unanswered requests first and unsent queue entries after, under both
		/// locks so no thread changes them mid-copy; with stop false the manager keeps running.
		/// </summary>
		public Queue<MessageToClient> StopAndGetRestartData(bool stop = true)
		{
			logger.Log($"{_name}: Stopping and getting restart data");
			var popedMessages = new Queue<MessageToClient>();
			lock(_awaitingCallbacks)
			{
				lock(_outputMessageQueue)
				{
					foreach (var keyPair in _awaitingCallbacks)
                    {
                        logger.Log($"_awaitingCallbacks: {keyPair.Value}");
                        popedMessages.Enqueue(keyPair.Value);
					}

                    foreach (var message in _outputMessageQueue)
                    {
                        logger.Log($"_outputMessageQueue: {message}");
                        popedMessages.Enqueue(message);
					}
				}
			}
			// Deinitialize clears the queues just copied, so the returned queue is the only holder
			// of these messages.
			if(stop)
				Deinitialize();
			
			return popedMessages;
		}

		/// <summary>
		/// Returns the first live process with the configured name whose main module can be read;
		/// processes whose checks throw are skipped, and each one not returned is disposed.
		/// </summary>
		Process GetTargetProcess()
		{
			var name = _settings.targetProcessName;
			
			foreach (var process in Process.GetProcesses())
			{
				try{
					if (!process.HasExited && process.ProcessName == name && process.MainModule != null)
					{
						return process;
					}
				}
				catch
				{
					
				}
				process.Dispose();
			}

			return null;
		}
    }
}
