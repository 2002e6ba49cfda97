/*
 * Wraps a serial port so that requests are sent with timed retries and replies are gathered into a
 * byte queue. The DataReceived handler fills the queue, Send clears it and polls it until a reply
 * arrives, and GetRecvMsg drains it. A timer ticks every retry interval and closes the port after
 * several idle ticks in a row. Sending or receiving resets that idle count, and the shared lock on
 * the instance guards the count and the open step.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace RealProtocolSelector.Models;

internal class SerialHelper
{
    private SerialPort _sp;
    /// <summary>
    /// Holds received bytes in arrival order until GetRecvMsg or EmptyQueue removes them.
    /// </summary>
    private ConcurrentQueue<byte> _recvQueue;

    private bool _receiving = false;
    /// <summary>
    /// Counts consecutive idle timer ticks; the port closes once this reaches _reCount.
    /// </summary>
    private int _closeCount = 0;
    private System.Timers.Timer _timer;

    private SerialState _state;

    /// <summary>
    /// Milliseconds used both as each retry's wait and as the idle timer's tick, so 3 idle ticks
    /// close the port after about 4.5 s.
    /// </summary>
    private int _reTime = 1500;
    private int _reCount = 3;

    public SerialHelper()
    {
        _sp = new SerialPort();
        _recvQueue = new ConcurrentQueue<byte>();

        _sp.DataReceived += _sp_DataReceived;
        _state = SerialState.Close;


        _timer = new System.Timers.Timer();
        _timer.Elapsed += _timer_Elapsed;
        _timer.Interval = _reTime;
        _timer.Start();
    }

    /// <summary>
    /// 定时关闭串口
    /// </summary>
    private void _timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Reading and Operating are set by callers through State; while either holds, the port is
        // kept open whatever the count.
        if (!_sp.IsOpen || State == SerialState.Reading || State == SerialState.Operating)
            return;
        lock (this)
        {
            _closeCount++;
            if (_closeCount >= _reCount)
            {
                Close();
            }
        }
    }
    /// <summary>
    /// 串口数据读取事件
    /// </summary>
    private void _sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Skips the event while an earlier read is still copying bytes into the queue.
        if (_receiving)
            return;

        lock (this)
        {
            // Receiving counts as activity, so the idle countdown starts over.
            _closeCount = 0;
            Open();
        }

        _receiving = true;

        // Takes every byte available now; later bytes raise another DataReceived event.
        var count = _sp.BytesToRead;
        var data = new byte[count];
        _sp.Read(data, 0, count);
        foreach (byte b in data)
            _recvQueue.Enqueue(b);

        _receiving = false;
    }

    /// <summary>
    /// 串口名称
    /// </summary>
    public string PortName
    {
        set => _sp.PortName = value;
    }
    /// <summary>
    /// 串口状态
    /// </summary>
    public SerialState State
    {
        get => _state;
        set => _state = value;
    }
    /// <summary>
    /// 串口接收消息队列长度
    /// </summary>
    public int RecvQueueCount
    {
        get => _recvQueue.Count;
    }
    private void Open()
    {
        if (_sp.IsOpen)
            return;
        _sp.Open();

        // Only Close becomes Open, so a Reading or Operating state set by a caller survives
        // reopening.
        if (_state == SerialState.Close)
            _state = SerialState.Open;
    }
    public void Close()
    {
        if (!_sp.IsOpen)
            return;
        _sp.Close();
        _state = SerialState.Close;
    }
    /// <summary>
    /// 清空接收消息缓存
    /// </summary>
    public void EmptyQueue()
    {
        while (_recvQueue.TryDequeue(out byte t)) ;
    }
    /// <summary>
    /// 获取串口读取到的消息，一般会结合State状态变量使用
    /// </summary>
    public byte[] GetRecvMsg(int count = 0)
    {
        // A count of zero drains the whole queue; a count larger than the queue leaves the extra
        // slots as zero.
        var qCount = count == 0 ? _recvQueue.Count : count;
        var data = new byte[qCount];
        for (var i = 0; i < qCount; i++)
        {
            _recvQueue.TryDequeue(out byte b);
            data[i] = b;
        }
        return data;
    }
    /// <summary>
    /// 串口发送数据
    /// </summary>
    /// <param name="data">待发送数据</param>
    /// <param name="offset">偏移量</param>
    /// <param name="length">长度</param>
    /// <param name="receiveLength">预期读取的消息长度如果有，一般作为一次读取的标识</param>
    public bool Send(byte[] data, int offset, int length, int receiveLength = 0)
    {
        if (_state == SerialState.Reading)
            throw new Exception("正在读取数据中...");

        lock (this)
        {
            _closeCount = 0;
            Open();
        }

        var received = false;
        // Stale bytes are dropped so that only replies to this request are counted.
        _sp.DiscardInBuffer();
        EmptyQueue();
        for (var i = 0; i < _reCount; i++)
        {
            // Each attempt counts as sending, so the idle timer cannot close the port mid-retry.
            lock (this)
            {
                _closeCount = 0;
            }
            _sp.Write(data, offset, length);
            var ts = DateTime.UtcNow - DateTime.UnixEpoch;
            var now = Convert.ToInt64(ts.TotalMilliseconds);
            // This starts at zero, so each attempt waits up to _reTime polling every 100 ms.
            var elapsed = Convert.ToInt64(ts.TotalMilliseconds) - now;
            while (elapsed < _reTime)
            {
                Thread.Sleep(100);
                ts = DateTime.UtcNow - DateTime.UnixEpoch;
                elapsed = Convert.ToInt64(ts.TotalMilliseconds) - now;

                // With no expected length, the first byte received ends the wait.
                if (receiveLength == 0)
                {
                    if (_recvQueue.Count > 0)
                    {
                        received = true;
                        break;
                    }
                    continue;
                }

                if (_recvQueue.Count >= receiveLength)
                {
                    received = true;
                    var qCount = _recvQueue.Count;
                    // Keeps waiting while the queue still grows; for example, 8 expected, 12
                    // queued after 100 ms, then stable, so the wait stops at 12.
                    Thread.Sleep(100);

                    while (qCount < _recvQueue.Count)
                    {
                        qCount = _recvQueue.Count;
                        Thread.Sleep(100);
                    }
                    break;
                }
            }
            if (received)
                break;

        }
        // False after all attempts, about 3 × 1500 ms, with no reply.
        if (_recvQueue.Count == 0 || received == false)
            return false;
        return true;
    }

    /// <summary>
    /// Runs the blocking Send on the thread pool so its sleeps do not block the caller.
    /// </summary>
    public async Task<bool> SendAsync(byte[] data, int offset, int length, int receiveLength = 0)
    {
        return await Task.Run(() =>
          {
              return Send(data, offset, length, receiveLength);
          });
    }
}
