/*
 * Drives the updater screen, which shows firmware, image and course DB versions, finds the serial
 * port and sends lagging parts to the device. Version and network changes arrive as ModelManager
 * model events. Once all three have been reported, UpdateUI compares versions, remembers which
 * parts lag and picks the button layout. A button press starts CoUpdate, which runs the serial
 * transfers on a worker thread and reports the outcome as a ProgressData status for
 * OnProgressUpdate. The static SerialPortManager.defaultPortName and YModemSender.IsStop are
 * shared with the port scan, the USB watch and the worker.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.IO.Ports;


public class UIManager : Singleton<UIManager>
{
    [SerializeField] private TextMeshProUGUI FirmwareVerText;
    [SerializeField] private TextMeshProUGUI IMGVerText;
    [SerializeField] private TextMeshProUGUI CourseVerText;
    [SerializeField] private GameObject UpdateButton;
    [SerializeField] private GameObject ReUpdateButton;
    [SerializeField] private GameObject DisUpdateButton;
    [SerializeField] private GameObject StopButton;
    [SerializeField] private GameObject FinishButton;
    [SerializeField] private GameObject FinishCenterButton;
    [SerializeField] private Image ProgressBar;
    [SerializeField] private TextMeshProUGUI InfoText;
    /// <summary>
    /// IsLocalVersionUpdate, IsDeviceVersionUpdate and IsNetworkUpdate record which model events
    /// have arrived, and UpdateUI runs only once all three are set. Only IsDeviceVersionUpdate is
    /// cleared again, by Init and InitUI, so after a reset the screen waits for a fresh device
    /// version.
    /// </summary>
    private bool IsLocalVersionUpdate;
    private bool IsDeviceVersionUpdate;
    private bool IsLocalVersionInfoDBUpdate;
    private bool IsDeviceVersionInfoDBUpdate;
    private bool IsNetworkUpdate;


    /// <summary>
    /// Set by the last UpdateUI and passed to CoUpdate by OnClickUpdate; if UpdateUI never ran, all
    /// three stay false.
    /// </summary>
    private bool IsFWUpdateRequired;
    private bool IsIMGUpdateRequired;
    private bool IsDBUpdateRequired;
    /// <summary>
    /// Becomes true after a run that ends without a stop or an error. It switches UpdateUI's
    /// messages from "required" and "latest" to "error" and "completed".
    /// </summary>
    private bool IsRunUpdate;

    /// <summary>
    /// Handle to the port watch loop, kept so an update can stop it before transferring.
    /// </summary>
    private Coroutine CoCheckUSBLoop;

    /// <summary>
    /// Cancels the port scan started by InitUsb; each InitUsb call replaces it, and
    /// OnApplicationQuit cancels the current one.
    /// </summary>
    private CancellationTokenSource cts;
    [SerializeField] private GameObject Top;
    private void Awake()
    {
        // Keeps frames running while the window is unfocused, and with them the coroutines that
        // watch the port and the update task.
        Application.runInBackground = true;
        gameObject.AddComponent<VersionDownloader>();

        Top.SetActive(false);
    }
    private void Init()
    {
        // An empty port name means no device; CoCheckUSBLoopFunc stops polling when it sees one.
        SerialPortManager.defaultPortName = "";
        FirmwareVerText.text = "Firmware Ver -";
        IMGVerText.text = "IMG Ver -";
        CourseVerText.text = "Course Ver -";
        IsDeviceVersionUpdate = false;

        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton3 true");
        DisUpdateButton.SetActive(true);
        StopButton.SetActive(false);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(false);

        // Only the unreachable case is published here; OnEnable subscribed before Start, so
        // Set(false) runs OnNetworkUpdate at once.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            Debug.Log("인터넷 연결 안됨");

            ModelManager.Instance.IsNetwork.Set(false);
        }
        else
        {
            Debug.Log("인터넷 연결됨");
        }
    }

    public void InitUsb()
    {
        cts = new CancellationTokenSource();
        // The port scan runs on a worker thread so a slow scan does not stall frames. The first
        // listed port becomes the default; with no ports the name stays as it was.
        Task.Run(() =>
        {
            List<string> ports = SerialPortManager.GetAvailablePorts(cts.Token);
            if (ports.Count > 0)
            {
                SerialPortManager.defaultPortName = ports[0];
            }

            // The coroutine calls are queued through ModelManager.Instance.Enqueue rather than
            // made on the worker thread. The queued action stops the CoTimer coroutine held in the
            // coroutine field and starts the USB watch.
            ModelManager.Instance.Enqueue(() =>
            {
                StopCoroutine(coroutine);
                CoCheckUSBLoop = StartCoroutine(CoCheckUSBLoopFunc());
            });
        });
        coroutine = StartCoroutine(CoTimer());
    }

    //(초기화) UI 상태를 초기화
    private void InitUI()
    {
        SerialPortManager.defaultPortName = "";
        FirmwareVerText.text = "Firmware Ver -";
        IMGVerText.text = "IMG Ver -";
        CourseVerText.text = "Course Ver -";
        IsDeviceVersionUpdate = false;
        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton2 true");
        DisUpdateButton.SetActive(true);

        StopButton.SetActive(false);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(false);
    }
    private void InitAll()
    {
        // Resetting the UI clears the port name before InitUsb rescans, so a scan that finds
        // nothing leaves it empty.
        InitUI();
        InitUsb();
    }

    //(코루틴) USB 포트 연결 여부를 주기적으로 확인
    private IEnumerator CoCheckUSBLoopFunc()
    {
        // Polls once a second while a port name is set. With an empty name, as after a scan that
        // found no ports, the loop ends immediately.
        while (SerialPortManager.defaultPortName != "")
        {
            bool IsFind = false;
            foreach (string portName in SerialPort.GetPortNames())
            {
                if (SerialPortManager.defaultPortName == portName)
                {
                    IsFind = true;
                }
            }

            // The device port is gone. InitAll clears the UI and starts a fresh scan whose queued
            // action starts a new watch loop, so this one ends.
            if (!IsFind)
            {
                Debug.Log("USB Port not found, retrying...");
                InitAll();
                InfoText.text = "<b>Connect your device (7000i) with a USB-C Cable</b>";
                yield break;
            }
            yield return new WaitForSeconds(1.0f);
        }

        Debug.Log("CoCheckUSBLoopFunc end");
    }



    private void Start()
    {
        // Init runs first, so when offline, the network warning written through OnNetworkUpdate is
        // immediately replaced by the checking text below.
        Init();
        InfoText.text = "Version Checking...";
    }

    private Coroutine coroutine;
    /// <summary>
    /// Counts frame time in windows of 5 * 60 = 300 seconds and starts over, until the InitUsb
    /// action stops it.
    /// </summary>
    private IEnumerator CoTimer()
    {
        while (true)
        {
            float elapsedTime = 0f;

            while (elapsedTime < 5 * 60)
            {
                elapsedTime += Time.deltaTime;
                yield return null;
            }
        }
    }

    protected override void OnApplicationQuit()
    {
        Debug.Log("OnApplicationQuit");
        // Signals the token passed to the latest port scan.
        cts?.Cancel();
    }

    public void Log(string text)
    {
        // Writes into the firmware version label, so the next UpdateUI or reset overwrites it.
        FirmwareVerText.text = text;
        Debug.Log("Log:" +text);
    }
    
    #region Model Update Events

    private void OnEnable()
    {
        // OnEnable runs before Start, so these handlers already receive the IsNetwork change made
        // in Init.
        ModelManager.Instance.DeviceVersion.UpdateAction += OnDeviceVersionUpdate;
        ModelManager.Instance.LocalVersion.UpdateAction += OnLocalVersionUpdate;
        ModelManager.Instance.IsNetwork.UpdateAction += OnNetworkUpdate;
        ModelManager.Instance.ProgressData.UpdateAction += OnProgressUpdate;
    }

    private void OnDisable()
    {
        // Mirrors OnEnable so a disabled manager stops receiving model events.
        ModelManager.Instance.DeviceVersion.UpdateAction -= OnDeviceVersionUpdate;
        ModelManager.Instance.LocalVersion.UpdateAction -= OnLocalVersionUpdate;
        ModelManager.Instance.IsNetwork.UpdateAction -= OnNetworkUpdate;
        ModelManager.Instance.ProgressData.UpdateAction -= OnProgressUpdate;
    }
    private void OnProgressUpdate(ProgressData progress)
    {
        // PatchData doubles as a status. "Stop" and "Error" show the same failure layout, "" means
        // finished and "Version Checking" shows the check. Any other value is the name of the part
        // being sent.
        if(progress.PatchData =="Stop")
        {
            UpdateButton.SetActive(false);
            ReUpdateButton.SetActive(false);
            Debug.Log("DisUpdateButton1 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(false);
            FinishCenterButton.SetActive(true);
            ProgressBar.fillAmount = 0f;
            InfoText.text = "Update Error / Try Again";
            return;
        }
        else if(progress.PatchData =="Error")
        {
            UpdateButton.SetActive(false);
            ReUpdateButton.SetActive(false);
            Debug.Log("DisUpdateButton2 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(false);
            FinishCenterButton.SetActive(true);
            ProgressBar.fillAmount = 0f;
            InfoText.text = "Update Error / Try Again";
            return;
        }
        else if(progress.PatchData =="")
        {
            UpdateButton.SetActive(false);
            ReUpdateButton.SetActive(true);
            Debug.Log("DisUpdateButton3 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(true);
            FinishCenterButton.SetActive(false);
            ProgressBar.fillAmount = 1f;
            InfoText.text = "<b>Update completed. You may now safely unplug your device</b>";
            return;
        }
        else if(progress.PatchData =="Version Checking")
        {
            UpdateButton.SetActive(false);
            ReUpdateButton.SetActive(false);
            Debug.Log("DisUpdateButton4 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(false);
            FinishCenterButton.SetActive(false);
            // The status messages CoUpdate posts carry TotalProgress 0, and they all return before
            // any division, so only progress reports reach the divisions here and below.
            InfoText.text = $"<b>CHECKING VERSION NUMBER</b> <color=#FFC000>({100 * progress.Progress / progress.TotalProgress}%)</color>";
            ProgressBar.fillAmount = 0f;
            return;
        }
        else
        {
            if (progress.PatchData == "Course DB" ||
                progress.PatchData == "IMG")
            {
                // Multiplying by 1000 and then dividing by 10f keeps one decimal when Progress and
                // TotalProgress are integer counts; 1234 of 5000 gives 246 / 10f = 24.6%.
                InfoText.text = $"{progress.PatchData} Updating <color=#FFC000>({1000 * progress.Progress / progress.TotalProgress / 10f}%)</color>\n<color=red>(Caution) Do not remove USB cord until update has finished.</color>";
            }
            else
            {
                InfoText.text = $"{progress.PatchData} Updating <color=#FFC000>({100 * progress.Progress / progress.TotalProgress}%)</color>\n<color=red>(Caution) Do not remove USB cord until update has finished.</color>";
            }

            // The 1f factor forces floating-point division, so the bar fills in fractions between
            // 0 and 1.
            ProgressBar.fillAmount = 1f * progress.Progress / progress.TotalProgress;
        }
    }
    private void OnLocalVersionUpdate(Root LocalVersion)
    {
        Debug.Log("OnLocalVersionUpdate");
        IsLocalVersionUpdate = true;
        // UpdateUI needs all three sources; whichever arrives last triggers it, and every later
        // event triggers it again.
        if (IsLocalVersionUpdate  && IsDeviceVersionUpdate && IsNetworkUpdate)
        {
            UpdateUI();
        }
    }
    private void OnDeviceVersionUpdate(Root DeviceVersion)
    {
        Debug.Log("OnDeviceVersionUpdate");
        IsDeviceVersionUpdate  = true;
        if (IsLocalVersionUpdate && IsDeviceVersionUpdate && IsNetworkUpdate)
        {
            UpdateUI();
        }
    }


    private void UpdateUI()
    {
        var LocalVersion = ModelManager.Instance.LocalVersion.Get();
        var DeviceVersion = ModelManager.Instance.DeviceVersion.Get();

        var LocalVersionInfoDB = ModelManager.Instance.LocalVersionInfoDB.Get();
        var DeviceVersionInfoDB = ModelManager.Instance.DeviceVersionInfoDB.Get();

        bool IsUpdateRequired = false;
                                             
        // A part counts as lagging only when the device version is strictly lower than the local
        // one; an equal or higher device version shows as latest.
        if (VersionInfo.GetVersion(DeviceVersion.firmware.current_version) < VersionInfo.GetVersion(LocalVersion.firmware.current_version))
        {
            IsUpdateRequired = true;
            IsFWUpdateRequired = true;
            FirmwareVerText.text = @"Firmware Ver <color=red>" + DeviceVersion.firmware.current_version + "</color>" + " / Update required (<color=#00B050>" + LocalVersion.firmware.current_version + "</color>) ";

        }
        else
        {
            IsFWUpdateRequired = false;
            FirmwareVerText.text = "Firmware Ver " + DeviceVersion.firmware.current_version + " / latest version (" + LocalVersion.firmware.current_version + ")";
        }


        if (VersionInfo.GetVersion(DeviceVersion.image.current_version) < VersionInfo.GetVersion(LocalVersion.image.current_version))
        {
            IsUpdateRequired = true;
            IsIMGUpdateRequired = true;
            IMGVerText.text = @"IMG Ver <color=red>" + DeviceVersion.image.current_version + "</color>" + " / Update required (<color=#00B050>" + LocalVersion.image.current_version + "</color>) ";

        }
        else
        {
            IsIMGUpdateRequired = false;
            IMGVerText.text = "IMG Ver " + DeviceVersion.image.current_version + " / latest version (" + LocalVersion.image.current_version + ")";
        }

        // The course DB versions come from the separate InfoDB models, not from the Root versions
        // compared above.
        if (VersionInfo.GetVersion(DeviceVersionInfoDB.current_version) < VersionInfo.GetVersion(LocalVersionInfoDB.current_version))
        {
            IsUpdateRequired = true;
            IsDBUpdateRequired = true;
            CourseVerText.text = @"Course DB <color=red>" + DeviceVersionInfoDB.current_version + "</color>" + " / Update required (<color=#00B050>"  + LocalVersionInfoDB.current_version + "</color>) ";
        }
        else
        {
            IsDBUpdateRequired = false;
            CourseVerText.text = "Course DB " + DeviceVersionInfoDB.current_version + " / latest version (" + LocalVersionInfoDB.current_version + ")";
        }




        // The *UpdateRequired fields hold this check's result for the next OnClickUpdate.
        if (IsUpdateRequired)
        {
            UpdateButton.SetActive(true);
            ReUpdateButton.SetActive(false);
            Debug.Log("DisUpdateButton5 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(false);
            FinishCenterButton.SetActive(false);
            // A part that still lags after a run means the update did not take, so the text
            // reports an error instead of a plain requirement.
            if (IsRunUpdate)
            {
                InfoText.text = "Update Error / Try Again";
            }
            else
            {
                InfoText.text = "Update required";
            }
        }
        else 
        {
            if (IsRunUpdate)
            {
                UpdateButton.SetActive(false);
                ReUpdateButton.SetActive(true);
                Debug.Log("DisUpdateButton6 false");
                DisUpdateButton.SetActive(false);
                StopButton.SetActive(false);
                FinishButton.SetActive(true);
                FinishCenterButton.SetActive(false);
                InfoText.text = "<b>Update completed. You may now safely unplug your device</b>";
            }
            else
            {
                UpdateButton.SetActive(false);
                ReUpdateButton.SetActive(true);
                Debug.Log("DisUpdateButton1 true");
                DisUpdateButton.SetActive(false);
                StopButton.SetActive(false);
                FinishButton.SetActive(true);
                FinishCenterButton.SetActive(false);
                InfoText.text = "Your device is on the latest version.";
            }
        }

        // The network check runs last, so its error replaces whichever message the branches above
        // wrote.
        if (!ModelManager.Instance.IsNetwork.Get())
        {
            InfoText.text = "<color=red>Error : Check your network</color>";
            return;
        }
    }
    private void OnNetworkUpdate(bool IsNetwork)
    {
        Debug.Log("OnLocalVersionUpdate");
        IsNetworkUpdate = true;
        if (IsLocalVersionUpdate  && IsDeviceVersionUpdate && IsNetworkUpdate)
        {
            UpdateUI();
        }

        // This text is written after UpdateUI, so it replaces whatever message UpdateUI chose.
        if (!IsNetwork)
        {
            InfoText.text = @"<color=#FFC000>Network not found / Please connect to the network and use it.</color>";
            return;
        }

        InfoText.text = @"<b>Connect your device (7000i) with a USB-C Cable</b>";
    }

    #endregion
    private void Update()
    {
        // Escape quits the same way the quit button does.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Application.Quit();
        }
    }
    
    public void OnClickQuit()
    {
        Application.Quit();
    }
    public void OnClickStop()
    {
        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton7 false");
        DisUpdateButton.SetActive(false);
        StopButton.SetActive(false);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(true);

        // The CoUpdate worker reads this static flag between parts; when the run ends, CoUpdate
        // reports "Stop" and clears the flag.
        YModemSender.IsStop = true;
        ProgressBar.fillAmount = 0f;
    }

    public void OnClickUpdate()
    {
        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton8 false");
        DisUpdateButton.SetActive(false);
        StopButton.SetActive(true);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(false);

        // Stopping the watch first keeps a port that drops out during the transfer from running
        // InitAll and clearing the port name mid-update.
        if (CoCheckUSBLoop != null)
        {
            StopCoroutine(CoCheckUSBLoop);
            CoCheckUSBLoop = null;
        }

        // Sends only the parts the last UpdateUI found lagging. With none set, the worker just
        // waits its final 5 s and reports completion unless stopped.
        StartCoroutine(CoUpdate(IsFWUpdateRequired, IsIMGUpdateRequired, IsDBUpdateRequired));
    }

    public void OnClickReUpdate()
    {
        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton8 false");
        DisUpdateButton.SetActive(false);
        StopButton.SetActive(true);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(false);


        if (CoCheckUSBLoop != null)
        {
            StopCoroutine(CoCheckUSBLoop);
            CoCheckUSBLoop    = null;
        }
        // Resends all three parts regardless of the version comparison.
        StartCoroutine(CoUpdate(true, true, true));

    }

    /// <summary>
    /// Order is Course DB, then IMG, then firmware. Each step opens its own port at 921600 baud and
    /// sends a "###n" mode command with 1 s settles before and after. Then the file goes over
    /// YModem. A failed Send returns false. Each step closes its port however it ends.
    /// </summary>
    private IEnumerator CoUpdate(bool IsFWUpdate, bool IsIMGUpdate, bool IsDBUpdate)
    {
        // The serial work blocks on delays and transfers, so it runs on a worker thread. It
        // returns true only when every requested part was sent and no stop was seen.
        var task = Task.Run(() =>
        {
            if (IsDBUpdate)
            {
                Debug.Log("2");

                // GetPathFileType returns the first .db file under the persistent patch folder, or
                // null when there is none.
                string filePath = FileUtil.GetPathFileType("patch", "*.db");

                SerialPortManager serialPortManager = new SerialPortManager();
                try
                {
                    serialPortManager.Open(SerialPortManager.defaultPortName, 921600);
                    Task.Delay(1000).Wait();
                    var commandbuf = System.Text.Encoding.UTF8.GetBytes("###3");
                    serialPortManager.Write(commandbuf, 0, commandbuf.Length);
                    Task.Delay(1000).Wait();

                    YModemSender sender = new YModemSender(serialPortManager, "Course DB");
                    if (!sender.Send(filePath))
                    {
                        Debug.Log("error");
                        // Returning here ends the whole run, so the remaining parts are skipped;
                        // the finally block still closes the port.
                        return false;
                    }
                }
                finally
                {
                    serialPortManager.Close();
                }
            }

            // Checked between parts, so a Stop press during one part keeps the next ones from
            // starting.
            if (YModemSender.IsStop)
            {
                return false;
            }


            if (IsIMGUpdate)
            {
                Debug.Log("5");

                string filePath = FileUtil.GetPathFileType("patch", "*.img");

                SerialPortManager serialPortManager = new SerialPortManager();
                try
                {
                    serialPortManager.Open(SerialPortManager.defaultPortName, 921600);
                    Task.Delay(1000).Wait();
                    var commandbuf = System.Text.Encoding.UTF8.GetBytes("###2");
                    serialPortManager.Write(commandbuf, 0, commandbuf.Length);
                    Task.Delay(1000).Wait();

                    YModemSender sender = new YModemSender(serialPortManager, "IMG");
                    if (!sender.Send(filePath))
                    {
                        Debug.Log("error");
                        return false;
                    }
                }
                finally
                {
                    serialPortManager.Close();
                }
            }
            
            if (YModemSender.IsStop)
            {
                return false;
            }

            if (IsFWUpdate)
            {
                Debug.Log("6");

                string filePath = FileUtil.GetPathFileType("patch", "*.fw");
                SerialPortManager serialPortManager = new SerialPortManager();
                try
                {
                    serialPortManager.Open(SerialPortManager.defaultPortName, 921600);
                    var commandbuf = System.Text.Encoding.UTF8.GetBytes("###1");
                    Task.Delay(1000).Wait();
                    serialPortManager.Write(commandbuf, 0, commandbuf.Length);
                    Task.Delay(1000).Wait();

                    YModemSender sender = new YModemSender(serialPortManager, "Firmware");
                    if (!sender.Send(filePath))
                    {
                        Debug.Log("error");
                        return false;
                    }
                }
                finally
                {
                    serialPortManager.Close();
                }
            }
            if (YModemSender.IsStop)
            {
                return false;
            }

            // The fixed 5 s wait runs before success is reported; a Stop press during it still
            // turns the result into "Stop" below.
            Task.Delay(5000).Wait();

            return true;
        });
        // Polls the task once per frame, which keeps the main thread free for UI and model events.
        yield return new WaitUntil(() => task.IsCompleted);

        // The || short-circuits, so Result is read only on a task that did not fault; reading it
        // on a faulted task would throw.
        if (task.IsFaulted || task.Result == false)
        {
            if (!task.IsFaulted)
            {
                Debug.LogError(task.Result); // 예외가 발생한 경우 예외 처리
            }
            Debug.LogError(task.Exception); // 예외가 발생한 경우 예외 처리
            //Update ERROR 띄우기, or Stop when the worker ended on the Stop button
            ModelManager.Instance.ProgressData.Set(new ProgressData
            {
                Progress = 0,
                TotalProgress = 0,
                PatchData = YModemSender.IsStop ? "Stop" : "Error"
            });
            // Clearing the flag lets the next run start without an immediate stop.
            YModemSender.IsStop = false;
        }
        else
        {
            Debug.Log($"Task 결과: {task.Result}");
            // The worker can return true while IsStop is set only if the flag was set after its
            // last check, as with a Stop press during the final 5 s wait.
            if (YModemSender.IsStop)
            {
                ModelManager.Instance.ProgressData.Set(new ProgressData
                {
                    Progress = 0,
                    TotalProgress = 0,
                    PatchData = "Stop"
                });
                YModemSender.IsStop = false;
            }
            else
            {
                ModelManager.Instance.ProgressData.Set(new ProgressData
                {
                    Progress = 0,
                    TotalProgress = 0,
                    PatchData = ""
                });
                IsRunUpdate = true;
                // OnProgressUpdate has already drawn the completed layout inside Set. InitAll then
                // resets the buttons and port name and rescans, so UpdateUI, with IsRunUpdate now
                // true, redraws once a new device version is reported.
                InitAll();
            }
        }
    }
}
